/*
 * Handles two command messages and provides small helpers for them. queryInvoiceCheck looks up one
 * invoice together with the credentials of the row in rendelo that issued it. It builds a
 * NAVRequest with header, user, software and invoice-number fields, sends it to
 * vars.urlInvoiceCheck, and reports the outcome to the calling window under code 3003.
 * invoiceToPdf loads an invoice, its items, per-rate VAT sums and closing texts, and closes the
 * database connection. It then lays out a bilingual PDF in memory with iTextSharp and reopens it
 * with PdfStamper to draw a footer on every page. The result is written as print.pdf and reported
 * under code 3100. Both commands read their inputs from a semicolon-separated name=value message
 * through getStringParam, and both report any exception as "ER-" plus its message.
 */
using System;
using Microsoft.VisualBasic;
using System.Data;
using System.IO;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;
using System.Security.Cryptography;
using System.Reflection;
using MySql.Data;
using MySql.Data.MySqlClient;
using System.Windows.Forms;
using System.Configuration.Install;
using System.Drawing.Printing;
using iTextSharp.text;
using iTextSharp.text.pdf;
using eeszt;


namespace lorrotro
{
    public static partial class eesztCommandThread
    {


        /// <summary>
        /// Expects wTitle and szamla in msg. A reply goes to wTitle only when the service answers
        /// with funcCode "OK" or when an exception is thrown. Any other funcCode, or a failed
        /// database connection, ends the method without sending anything to the window.
        /// </summary>
        public static void queryInvoiceCheck(string msg)
        {
            // Starts as null so that the finally block can tell whether a connection was ever
            // created.
            myConn mc = null;
            MySqlCommand cmd;
            string me = "queryInvoiceCheck";
            eeszt.NAVRequest myReq;
            string wTitle = getStringParam(msg, "wTitle");
            string az = getStringParam(msg, "szamla");

            try
            {
                // MySql connection...
                // ***************************************************
                mc = new myConn("mc1", true, "");
                // An inactive connection is only logged and the method returns. The finally block
                // still runs and closes whatever mc holds.
                if (!mc.active)
                {
                    eeszt.errorLog.writeError(me, mc.errorString);
                    return;
                }
                // ***************************************************

                //KULDENDO PARAMETEREK
                // ***************************************************
                string qs = " szamla.az as az, szamla.sz_adosz as sz_adosz, szamla.szamlaszam as szamlaszam, NOW() as ts, rendelo.nav, rendelo.navUserName, rendelo.navPassword, rendelo.navSignKey, rendelo.navExchangeKey  ";
                // Joins each invoice to the rendelo row named by its kiadta_az, so the login,
                // password and keys always belong to the issuer of that invoice. The invoice id is
                // escaped and quoted before it goes into the SQL text.
                getMyData rs = new getMyData("SELECT " + qs + " from szamla, rendelo WHERE szamla.az = '" + MySqlHelper.EscapeString(az) + "' AND rendelo.az = szamla.kiadta_az", mc.mc);
                // When no invoice matches, Rows[0] throws. The catch block below turns that into
                // an "ER-" reply.
                DataRow row = rs.dt.Rows[0];
                // The timestamp comes from the database server's NOW(), not the local clock. It is
                // parsed and then converted to UTC for the timestamp and signature fields.
                DateTime ts = DateTime.Parse(row["ts"].ToString()).ToUniversalTime();
                myReq = new eeszt.NAVRequest("QueryInvoiceCheckRequest", 60000);
                // node and tag_prefix are assigned before each group of req_param_add calls. A new
                // parameter belongs after the node assignment of the group it should join.
                myReq.node = "header";
                myReq.tag_prefix = "";
                // The request id is "3", then the invoice id padded to six digits, then the
                // unconverted timestamp as yyMMddHHmmss. For invoice 42 it starts "3000042" and
                // has 19 characters in all. Ids above 999999 make it longer.
                string requestId = "3" + int.Parse(row["az"].ToString()).ToString("D6") + DateTime.Parse(row["ts"].ToString()).ToString("yyMMddHHmmss");
                myReq.req_param_add("requestId", requestId, 0);
                // Custom format with a literal T and Z, filled from the UTC value rather than the
                // one used in the request id.
                myReq.req_param_add("timestamp", ts.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), 0);

                //user
                myReq.node = "user";
                myReq.tag_prefix = "";
                myReq.req_param_add("login", row["navUserName"].ToString(), 0);

                // The password is sent only as the uppercase hex SHA-512 of its UTF-8 bytes, 128
                // characters long.
                myReq.req_param_add("passwordHash", sha512hash(row["navPassword"].ToString()), 0);
                // Takes the first eight characters of the issuer's tax number. A value shorter
                // than eight throws and is reported as "ER-".
                myReq.req_param_add("taxNumber", row["sz_adosz"].ToString().Substring(0, 8), 0);

                // The signature input is the request id, then the UTC timestamp as yyyyMMddHHmmss,
                // then the sign key. Only its SHA3-512 hex digest is sent.
                string signature = requestId + ts.ToString("yyyyMMddHHmmss") + row["navSignKey"].ToString();
                myReq.req_param_add("requestSignature", sha3512hash(signature), 0);

                //software
                myReq.node = "software";
                myReq.tag_prefix = "";
                myReq.req_param_add("softwareId", "SOFTWARE_ID_PLACEHOLDER", 0);
                myReq.req_param_add("softwareName", "Nordebex", 0);
                myReq.req_param_add("softwareOperation", "LOCAL_SOFTWARE", 0);
                // The version reported is that of the entry assembly, so it follows the running
                // executable rather than this class's assembly.
                myReq.req_param_add("softwareMainVersion", Assembly.GetEntryAssembly().GetName().Version.ToString(), 0);
                myReq.req_param_add("softwareDevName", "Example Developer ev.", 0);
                myReq.req_param_add("softwareDevContact", "developer@devcontact.example", 0);
                myReq.req_param_add("softwareDevCountryCode", "HU", 0);
                myReq.req_param_add("softwareDevTaxNumber", "DEV_TAX_NUMBER_PLACEHOLDER", 0);


                //invoice
                myReq.node = "";
                myReq.tag_prefix = "";
                myReq.req_param_add("invoiceNumber", row["szamlaszam"].ToString(), 0);


                //VALASZOK
                myReq.node = "";
                myReq.tag_prefix = "";
                // Response fields are registered in order, so index 0 and index 1 of res_param
                // below refer to these two. Reordering them would swap the values read after the
                // call.
                myReq.res_param_add("funcCode", 1); // 1
                myReq.res_param_add("invoiceCheckResult", 1); // 2

                // Sends the request. The registered response values are then read back from
                // res_param.
                myReq.request(vars.urlInvoiceCheck);

                string s_funcCode = myReq.res_param[0].Value;
                string s_invoiceCheckResult = myReq.res_param[1].Value;

                // On success the reply is "OK-" followed by the invoiceCheckResult text as
                // received.
                if (s_funcCode == "OK")
                    cdHandler.sendCdMessage(wTitle, 3003, "OK-" + s_invoiceCheckResult);
            }
            catch (System.Exception error)
            {
                // Errors are logged and forwarded to the window under the same code 3003, prefixed
                // with "ER-".
                eeszt.errorLog.writeError(me, error.Message, error);
                cdHandler.sendCdMessage(wTitle, 3003, "ER-" + error.Message);
                return;
            }
            finally
            {
                // Runs on every path, including the early return, and closes the connection only
                // if one was opened.
                if (mc != null && mc.mc != null) mc.Close();
            }
        }


        /// <summary>
        /// Transforms a buffer in one pass with AES in ECB mode and PKCS7 padding, using the UTF-8
        /// bytes of Key as the key. The doEncryption flag selects the direction, and the output
        /// bytes are returned decoded as UTF-8 text. Any exception gives null, for example a key
        /// whose UTF-8 length is not a valid AES key size, or bad padding when decrypting.
        /// </summary>
        public static string EncryptAES(byte[] source, string Key, bool doEncryption)
        {
            try
            {
                byte[] dest;

                byte[] keyArray = UTF8Encoding.UTF8.GetBytes(Key);

                var aesAlg = new AesManaged();
                aesAlg.Mode = CipherMode.ECB;
                aesAlg.Padding = PaddingMode.PKCS7;
                aesAlg.KeySize = 128;
                aesAlg.Key = keyArray;

                // Create an encryptor or a decryptor to perform the transform. 
                ICryptoTransform cryptoTransform;
                if (doEncryption)
                    cryptoTransform = aesAlg.CreateEncryptor();
                else
                    cryptoTransform = aesAlg.CreateDecryptor();

                // TransformFinalBlock processes the whole buffer and applies or removes the
                // padding in a single call, so no streaming is needed.
                dest = cryptoTransform.TransformFinalBlock(source, 0, source.Length);

                // Return the transformed bytes as text. 
                return UTF8Encoding.UTF8.GetString(dest);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-512. BitConverter's dash-separated uppercase hex has its
        /// dashes removed, giving 128 characters.
        /// </summary>
        public static string sha512hash(string source)
        {
            using (SHA512 shaM = SHA512.Create())
            {
                byte[] ba = Encoding.UTF8.GetBytes(source);
                byte[] hash = shaM.ComputeHash(ba);
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }


        /// <summary>
        /// Computes SHA3-512 with BouncyCastle's Sha3Digest. Unlike sha512hash, the input is
        /// encoded as ASCII, so any non-ASCII character becomes '?' before hashing.
        /// </summary>
        public static string sha3512hash(string source)
        {
            Org.BouncyCastle.Crypto.Digests.Sha3Digest myDigest = new Org.BouncyCastle.Crypto.Digests.Sha3Digest(512);

            byte[] myByte = System.Text.Encoding.ASCII.GetBytes(source);

            myDigest.BlockUpdate(myByte, 0, myByte.Length);

            // 64 bytes matches the 512-bit digest size that DoFinal writes.
            byte[] result = new byte[64];
            myDigest.DoFinal(result, 0);

            string hex = BitConverter.ToString(result);

            hex = hex.Replace("-", "");
            return hex;
        }

        /// <summary>
        /// Parses with the current culture and formats with exactly two decimals, then replaces a
        /// decimal comma with a point. Under a comma-decimal culture "1234,5" becomes "1234.50".
        /// Unparseable or null input gives "0.00".
        /// </summary>
        public static string FormatMoney(string source)
        {
            try
            {
                double num = double.Parse(source);
                return num.ToString("0.00").Replace(",", ".");
            }
            catch
            {
                return "0.00";
            }

        }
        /// <summary>
        /// Reads one value from a "name=value;name=value;" message. Prepending ';' lets the first
        /// pair match like the others. For "wTitle=Main;szamla=15;" and param "szamla", the text
        /// after ";szamla=" is "15;", which is cut at the next ';' to give "15". A value can never
        /// contain ';'.
        /// </summary>
        public static string getStringParam(string s, string param)
        {
            try
            {
                //param neve... (only at the start or after a ";", so "UserId" is not found inside "ClientUserId")
                if ((";" + s).IndexOf(";" + param + "=") == -1) return "";
                //a stringtől az magától a paraméterig tartó részt vagdossuk le.
                string s_param = (";" + s).Substring((";" + s).IndexOf(";" + param + "=") + param.Length + 2);

                //param értéke.
                if (s_param.IndexOf(";") != -1) s_param = s_param.Substring(0, s_param.IndexOf(";"));
                // A name present with an empty value returns a single space, so callers can tell
                // it apart from a missing name, which returns "".
                if (s_param == "") s_param = " ";
                // The marker "--del--" is the way to pass a truly empty value.
                if (s_param == "--del--") s_param = "";
                return s_param;
            }
            catch (System.Exception error)
            { throw error; }
        }

        /// <summary>
        /// Builds messages in the format getStringParam reads. Every pair ends with ';', and a
        /// value containing ';' would be cut short when read back.
        /// </summary>
        public static void _addParam(ref string paramString, string paramName, string paramValue)
        {
            paramString = paramString + paramName + "=" + paramValue + ";";
        }

        public static void errorWrite(string errorPlace, string error)
        {
        }




        // *****************************  INVOICE/PDF   ***********************************
        // *****************************  INVOICE/PDF   ***********************************
        // *****************************  INVOICE/PDF   ***********************************
        public static void invoiceToPdf(string msg)
        {
            // Expects wTitle, szamla_az, r_az and proforma in msg. Proforma mode applies only when
            // proforma is exactly "True", and it switches the title, invoice number, delivery-date
            // column, VAT breakdown and notices.
            string me = "invoiceToPdf";
            string wTitle = getStringParam(msg, "wTitle");
            string szamla_az = getStringParam(msg, "szamla_az");
            string r_az = getStringParam(msg, "r_az");
            string printerName = getStringParam(msg, "printerName");
            string paperSource = getStringParam(msg, "paperSource");
            string s_proforma = getStringParam(msg, "proforma");
            myConn mc = null;

            try
            {
                BaseFont bf;

                // ***************************************************
                mc = new myConn("mc1", true, "");
                // A failed connection is thrown as an exception, so it is reported to the window
                // as "ER-" like any other error.
                if (!mc.active)
                {
                    throw new System.Exception("Adatbázis kapcsolódási hiba");
                }
                // ***************************************************


                MySqlCommand cmd = new MySqlCommand();
                // vevo is converted to text as vevo_ because it holds RTF that is later turned
                // into plain text for the buyer block.
                string qs = "SELECT szamla.*, CONVERT(vevo, CHAR) as vevo_ FROM szamla WHERE szamla.az ='" + MySqlHelper.EscapeString(szamla_az) + "'";
                getMyData rs = new getMyData(qs, mc.mc);
                // Throws when no invoice has this id, which ends the command with an "ER-" reply.
                DataRow szamla = rs.dt.Rows[0];

                // Every amount is followed by this suffix with a leading space. HUF is shown as "
                // Ft", and other currency codes are shown as stored.
                string penz = " " + szamla["PENZ"];
                if (penz == " HUF")
                    penz = " Ft";

                // This number appears both in the header table and in every page footer.
                string s_szamlaszam = "";
                if (s_proforma == "True")
                    s_szamlaszam = szamla["pro_szamlaszam"].ToString();
                else
                    s_szamlaszam = szamla["szamlaszam"].ToString();

                // Items are linked to the invoice through kapcs.
                qs = "SELECT * FROM szamlatetel WHERE kapcs =" + szamla["az"].ToString();
                getMyData rsTetelek = new getMyData(qs, mc.mc);
                //sztornó számla megjelenítése:
                string elozo_szamlaszam = "";
                // A storno value above -1 marks a cancelling invoice and is looked up as the id of
                // the invoice it cancels. If that invoice is not found, a run of spaces keeps
                // elozo_szamlaszam non-empty, so the cancelled heading is still printed.
                if (int.Parse(szamla["storno"].ToString()) > -1)
                {
                    qs = "SELECT szamlaszam FROM szamla WHERE szamla.az =" + szamla["storno"].ToString();
                    rs = new getMyData(qs, mc.mc);
                    if (rs.dt.Rows.Count > 0)
                        elozo_szamlaszam = rs.dt.Rows[0]["szamlaszam"].ToString();
                    else
                        elozo_szamlaszam = "       ";
                }


                // One row per VAT rate, with summed net, gross and VAT values, for the summary
                // table.
                qs = "SELECT afa, afaKey, SUM(ossznetto) as ossznetto, SUM(osszbrutto) as osszbrutto, SUM(afaertek) as afaertek FROM szamlatetel WHERE kapcs = '" + MySqlHelper.EscapeString(szamla_az) + "' GROUP BY afa";
                getMyData rsAfa = new getMyData(qs, mc.mc);

                // The closing texts come from the rendelo row named by r_az in the message, not
                // from the invoice. A missing row throws at Rows[0].
                qs = "SELECT sz_bottomtext, sz_kesedelmes, sz_megjegy FROM rendelo WHERE az = '" + MySqlHelper.EscapeString(r_az) + "'";
                rs = new getMyData(qs, mc.mc);
                DataRow rendelo = rs.dt.Rows[0];

                // All queries are done, so the connection is released before layout. Setting mc to
                // null keeps the finally block from closing it again.
                mc.Close();
                mc = null;

                // ELÉRÉSI ÚTVONALAK ...

                string font_path;
                // Uses Calibri from the Windows font folder when present, and otherwise
                // ARIALUNI.TTF from a folder under Program Files (x86). In the first branch
                // Path.Combine returns its rooted second argument unchanged, so the Program Files
                // part has no effect.
                if (File.Exists(Environment.GetEnvironmentVariable("windir") + "\\Fonts\\CALIBRI.TTF"))
                    font_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetEnvironmentVariable("windir") + "\\Fonts\\CALIBRI.TTF");
                else
                    font_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Nordebex\\ARIALUNI.TTF");



                // IDENTITY_H encoding lets the font map the accented characters in the Hungarian
                // labels and data.
                bf = BaseFont.CreateFont(font_path, BaseFont.IDENTITY_H, BaseFont.NOT_EMBEDDED);

                iTextSharp.text.Font fontSzamla6 = new iTextSharp.text.Font(bf, 6, iTextSharp.text.Font.NORMAL);
                iTextSharp.text.Font fontSzamla6b = new iTextSharp.text.Font(bf, 6, iTextSharp.text.Font.BOLD);
                iTextSharp.text.Font fontSzamla6i = new iTextSharp.text.Font(bf, 6, iTextSharp.text.Font.ITALIC);

                iTextSharp.text.Font fontSzamla8 = new iTextSharp.text.Font(bf, 8, iTextSharp.text.Font.NORMAL);
                iTextSharp.text.Font fontSzamla8b = new iTextSharp.text.Font(bf, 8, iTextSharp.text.Font.BOLD);
                iTextSharp.text.Font fontSzamla8i = new iTextSharp.text.Font(bf, 8, iTextSharp.text.Font.ITALIC);

                iTextSharp.text.Font fontSzamla10 = new iTextSharp.text.Font(bf, 10, iTextSharp.text.Font.NORMAL);
                iTextSharp.text.Font fontSzamla10b = new iTextSharp.text.Font(bf, 10, iTextSharp.text.Font.BOLD);
                iTextSharp.text.Font fontSzamla10i = new iTextSharp.text.Font(bf, 10, iTextSharp.text.Font.ITALIC);

                iTextSharp.text.Font fontSzamla12 = new iTextSharp.text.Font(bf, 12, iTextSharp.text.Font.NORMAL);
                iTextSharp.text.Font fontSzamla12b = new iTextSharp.text.Font(bf, 12, iTextSharp.text.Font.BOLD);
                iTextSharp.text.Font fontSzamla12i = new iTextSharp.text.Font(bf, 12, iTextSharp.text.Font.ITALIC);

                iTextSharp.text.Font fontSzamla14 = new iTextSharp.text.Font(bf, 14, iTextSharp.text.Font.NORMAL);
                iTextSharp.text.Font fontSzamla14b = new iTextSharp.text.Font(bf, 14, iTextSharp.text.Font.BOLD);
                iTextSharp.text.Font fontSzamla14i = new iTextSharp.text.Font(bf, 14, iTextSharp.text.Font.ITALIC);

                iTextSharp.text.Font fontSzamla16 = new iTextSharp.text.Font(bf, 16, iTextSharp.text.Font.NORMAL);
                iTextSharp.text.Font fontSzamla16b = new iTextSharp.text.Font(bf, 16, iTextSharp.text.Font.BOLD);
                iTextSharp.text.Font fontSzamla16i = new iTextSharp.text.Font(bf, 16, iTextSharp.text.Font.ITALIC);

                iTextSharp.text.Font fontSzamla18 = new iTextSharp.text.Font(bf, 18, iTextSharp.text.Font.NORMAL);
                iTextSharp.text.Font fontSzamla18b = new iTextSharp.text.Font(bf, 18, iTextSharp.text.Font.BOLD);
                iTextSharp.text.Font fontSzamla18i = new iTextSharp.text.Font(bf, 18, iTextSharp.text.Font.ITALIC);


                // First create our PDF document object, it will be assigned to various
                // other objects later on.
                using (MemoryStream mStream = new MemoryStream())
                {
                    Document doc = new Document();


                    // The writer streams the generated PDF into mStream. The bytes are complete
                    // only after doc.Close.
                    PdfWriter pwriter = PdfWriter.GetInstance(doc, mStream);

                    // The bottom margin of 18 is larger than the others so body content stays
                    // clear of the footer text and rule drawn at 10 and 13 later.
                    doc.SetMargins(PdfEncryptor.mmToP(10.0f), PdfEncryptor.mmToP(10.0f), PdfEncryptor.mmToP(10.0f), PdfEncryptor.mmToP(18.0f));


                    doc.Open();


                    // --------------------   1. fejléc
                    iTextSharp.text.Paragraph p = new iTextSharp.text.Paragraph();
                    // A cancelling invoice gets its own title plus a subject line naming the
                    // cancelled invoice. Otherwise the title depends on proforma.
                    if (elozo_szamlaszam != "")
                    {
                        p.Alignment = Element.ALIGN_CENTER;
                        p.Font = fontSzamla16b;
                        p.Add(new Chunk("\nSZTORNÓ SZÁMLA/CANCELED INVOICE\n", p.Font));
                        doc.Add(p);
                        p.Clear();
                        p.Alignment = Element.ALIGN_LEFT;
                        p.Font = fontSzamla8;
                        p.Add(new Chunk("Tárgy: A " + elozo_szamlaszam + " számú számla sztornó számlája.", p.Font));
                        doc.Add(p);
                        p.Clear();
                    }
                    else
                    {
                        p.Alignment = Element.ALIGN_CENTER;
                        p.Font = fontSzamla16b;
                        if (s_proforma == "True")
                            p.Add(new Chunk("\nDÍJBEKÉRŐ/FEE REQUEST\n", p.Font));
                        else
                            p.Add(new Chunk("\nSZÁMLA/INVOICE\n", p.Font));
                        doc.Add(p);
                        p.Clear();
                        p.Alignment = Element.ALIGN_LEFT;
                        p.Font = fontSzamla8;
                        // A blank paragraph keeps a line of space in the place of the storno
                        // subject line.
                        p.Add(new Chunk("   ", p.Font));
                        doc.Add(p);
                        p.Clear();
                    }
                    // -------------------- ---- ------ --------------
                    //               tábla
                    // --------------------   2. fejléc
                    //
                    PdfPTable pdfTable = new PdfPTable(2);
                    float[] widths = new float[] { 50f, 50f };
                    pdfTable.SetWidths(widths);
                    pdfTable.WidthPercentage = 100;

                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 20.0f, 5, 0, 0, 0f, 0f, 5f, 0f, "Számlaadó/Vendor:"));
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 20.0f, 13, 0, 0, 0f, 0f, 5f, 0f, "Vevő/Invoice to:"));

                    pdfTable.SpacingBefore = 10.0f;
                    pdfTable.SpacingAfter = 0.0f;
                    doc.Add(pdfTable);

                    pdfTable = new PdfPTable(2);
                    widths = new float[] { 50f, 50f };

                    pdfTable.SetWidths(widths);
                    pdfTable.WidthPercentage = 100;

                    // The seller block is assembled from the invoice's own sz_ columns. The tax
                    // line joins three parts with '-', and optional lines are added only when
                    // their column is non-empty.
                    string s = szamla["sz_nev"].ToString();
                    s = s + "\n" + szamla["sz_irsz"].ToString() + " " + szamla["sz_hely"];
                    s = s + "\n" + szamla["sz_cim"].ToString();
                    s = s + "\nadósz.: " + szamla["sz_adosz"] + "-" + szamla["sz_vatCode"] + "-" + szamla["sz_countyCode"];
                    if (szamla["sz_tel"].ToString() != "")
                        s = s + "\ntel.: " + szamla["sz_tel"];
                    if (szamla["sz_bank"].ToString() != "")
                        s = s + "\nbank: " + szamla["sz_bank"].ToString();
                    if (szamla["sz_bsz"].ToString() != "")
                        s = s + "\nbankszámla: " + szamla["sz_bsz"];
                    if (szamla["sz_egyeb"].ToString() != "")
                        s = s + "\n" + szamla["sz_egyeb"];

                    if (szamla["sz_IBAN"].ToString() != "")
                        s = s + "\nIBAN: " + szamla["sz_IBAN"];
                    if (szamla["sz_SWIFT"].ToString() != "")
                        s = s + "\nSWIFT: " + szamla["sz_SWIFT"];
                    if (szamla["kisadozo"].ToString() == "True") s += "\nKisadózó";

                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla10, 0.0f, 14, 0, 1, 0f, 5f, 10f, 0f, s));

                    // The RichTextBox converts the stored RTF buyer address to plain text. Text
                    // that is not valid RTF makes the Rtf setter throw, which is reported as
                    // "ER-".
                    System.Windows.Forms.RichTextBox rtb = new System.Windows.Forms.RichTextBox();
                    rtb.Rtf = szamla["vevo_"].ToString();

                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla10, 0.0f, 14, 0, 1, 0f, 5f, 10f, 0f, rtb.Text));

                    pdfTable.SpacingBefore = 0.0f;
                    pdfTable.SpacingAfter = 0.0f;
                    doc.Add(pdfTable);

                    // --------------------   3. fejléc
                    //
                    pdfTable = new PdfPTable(5);
                    widths = new float[] { 50, 50f, 50f, 50f, 50f };


                    pdfTable.SetWidths(widths);
                    pdfTable.WidthPercentage = 100;

                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 22f, 13, 1, 0, 3f, 0f, 0f, 0f, "Fizetési mód\nPayment method"));
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 22f, 13, 1, 0, 3f, 0f, 0f, 0f, "Kelt\nInvoice date"));
                    if (s_proforma != "True")
                        pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 22f, 13, 1, 0, 3f, 0f, 0f, 0f, "Teljesítés időpontja\n Delivery date"));
                    else
                        pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 22f, 13, 1, 0, 3f, 0f, 0f, 0f, " "));
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 22f, 13, 1, 0, 3f, 0f, 0f, 0f, "Esedékesség\nDue date"));
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 22f, 13, 1, 0, 3f, 0f, 0f, 0f, "Bizonylatszám\nInvoice #"));

                    pdfTable.SpacingBefore = 0.0f;
                    pdfTable.SpacingAfter = 0.0f;
                    doc.Add(pdfTable);

                    pdfTable = new PdfPTable(5);
                    widths = new float[] { 50, 50f, 50f, 50f, 50f };
                    pdfTable.SetWidths(widths);
                    pdfTable.WidthPercentage = 100;

                    // Known payment modes get bilingual labels. Any other value leaves the cell
                    // empty.
                    string fm = "";
                    if (szamla["fizmod"].ToString() == "Átutalás") fm = "Átutalás/Transfer";
                    if (szamla["fizmod"].ToString() == "Készpénz") fm = "Készpénz/Cash";
                    if (szamla["fizmod"].ToString() == "Bankkártya") fm = "Bankkártya/Card";
                    if (szamla["fizmod"].ToString() == "Egészségkártya") fm = "Egészségkártya";
                    if (szamla["fizmod"].ToString() == "SZÉP Kártya") fm = "SZÉP Kártya";

                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla10, 15f, 14, 1, 0, 0f, 0f, 0f, 0f, fm));
                    // Direct casts to DateTime throw if a date column is null, and the command
                    // then fails with "ER-".
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla10, 15f, 14, 1, 0, 0f, 0f, 0f, 0f, ((DateTime)szamla["szamladatum"]).ToString("yyyy.MM.dd.")));
                    if (s_proforma != "True")
                        pdfTable.AddCell(PdfEncryptor.pc(fontSzamla10, 15f, 14, 1, 0, 0f, 0f, 0f, 0f, ((DateTime)szamla["telj"]).ToString("yyyy.MM.dd.")));
                    else
                        pdfTable.AddCell(PdfEncryptor.pc(fontSzamla10, 15f, 14, 1, 0, 0f, 0f, 0f, 0f, " "));
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla10, 15f, 14, 1, 0, 0f, 0f, 0f, 0f, ((DateTime)szamla["hatido"]).ToString("yyyy.MM.dd.")));
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla10, 15f, 14, 1, 0, 0f, 0f, 0f, 0f, s_szamlaszam));

                    pdfTable.SpacingBefore = 0.0f;
                    pdfTable.SpacingAfter = 0.0f;
                    doc.Add(pdfTable);

                    // --------------------   4. fejléc
                    //
                    pdfTable = new PdfPTable(8);
                    widths = new float[] { PdfEncryptor.mmToP(60f), 40f, 35f, 60f, 60f, 30f, 40f, 60f };
                    pdfTable.SetWidths(widths);
                    pdfTable.WidthPercentage = 100;

                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 0f, 0, 0, 2, 0f, 2f, 0f, 0f, "Megnevezés"));
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 0f, 0, 0, 2, 0f, 2f, 0f, 0f, "Besorolás"));
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 0f, 0, 1, 2, 0f, 2f, 0f, 0f, "Me./egys."));
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 0f, 0, 1, 2, 0f, 2f, 0f, 0f, "Nettó egys. ár"));
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 0f, 0, 1, 2, 0f, 2f, 0f, 0f, "Nettó érték"));
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 0f, 0, 1, 2, 0f, 2f, 0f, 0f, "Áfa"));
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 0f, 0, 1, 2, 0f, 2f, 0f, 0f, "Áfa érték"));
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 0f, 0, 1, 2, 0f, 2f, 0f, 0f, "Bruttó érték"));

                    // The second header row repeats the labels in English and leaves the
                    // classification column blank.
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 0f, 2, 0, 2, 0f, 3f, 0f, 0f, "Description"));
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 0f, 2, 0, 2, 0f, 3f, 0f, 0f, ""));
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 0f, 2, 1, 2, 0f, 3f, 0f, 0f, "Qty./unit"));
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 0f, 2, 1, 2, 0f, 3f, 0f, 0f, "Net price"));
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 0f, 2, 1, 2, 0f, 3f, 0f, 0f, "Net value"));
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 0f, 2, 1, 2, 0f, 3f, 0f, 0f, "VAT"));
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 0f, 2, 1, 2, 0f, 3f, 0f, 0f, "VAT value"));
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8b, 0f, 2, 1, 2, 0f, 3f, 0f, 0f, "Gross value"));

                    pdfTable.SpacingBefore = 10.0f;
                    pdfTable.SpacingAfter = 0.0f;
                    doc.Add(pdfTable);

                    // -------------------- ---- ------ --------------
                    //               tételek
                    // --------------------
                    //
                    foreach (DataRow row in rsTetelek.dt.Rows)
                    {
                        pdfTable = new PdfPTable(8);
                        widths = new float[] { PdfEncryptor.mmToP(60), 40f, 35f, 60f, 60f, 30f, 40f, 60f };
                        pdfTable.SetWidths(widths);
                        pdfTable.WidthPercentage = 100;

                        pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8, 0f, 0, 0, 2, 0f, 2f, 0f, 0f, row["megnev"].ToString()));
                        pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8, 0f, 0, 0, 2, 0f, 2f, 0f, 0f, row["VTSZ_SZJ"].ToString()));
                        pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8, 0f, 0, 1, 2, 0f, 2f, 0f, 0f, row["me"].ToString() + " " + row["mee"].ToString()));
                        pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8, 0f, 0, 2, 2, 0f, 2f, 0f, 0f, String.Format("{0:#,0.00}", double.Parse(row["netto"].ToString())) + penz));
                        pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8, 0f, 0, 2, 2, 0f, 2f, 0f, 0f, String.Format("{0:#,0.00}", double.Parse(row["ossznetto"].ToString())) + penz));
                        pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8, 0f, 0, 1, 2, 0f, 2f, 0f, 0f, row["afaKey"].ToString()));
                        pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8, 0f, 0, 2, 2, 0f, 2f, 0f, 0f, String.Format("{0:#,0.00}", double.Parse(row["afaertek"].ToString())) + penz));
                        pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8, 0f, 0, 2, 2, 0f, 2f, 0f, 0f, String.Format("{0:#,0.00}", double.Parse(row["osszbrutto"].ToString())) + penz));

                        pdfTable.SpacingBefore = 10f;
                        pdfTable.SpacingAfter = 0.0f;

                        doc.Add(pdfTable);
                    }

                    //
                    // --------------------   afa ki vagy kívül tábla
                    //
                    pdfTable = new PdfPTable(1);
                    pdfTable.WidthPercentage = 100;
                    pdfTable.SpacingBefore = PdfEncryptor.mmToP(5.0f);
                    pdfTable.SpacingAfter = 0.0f;
                    if (szamla["afankivul"].ToString() == "True" && s_proforma != "True")
                        pdfTable.AddCell(PdfEncryptor.pc(fontSzamla10, 30.0f, 1, 0, 2, 0f, 2f, 5f, 0f, "Az ÁFA törvény területi hatályán kívüli"));
                    else
                        pdfTable.AddCell(PdfEncryptor.pc(fontSzamla10, 30.0f, 1, 0, 2, 0f, 2f, 0f, 0f, "    "));

                    if (s_proforma == "True")
                        pdfTable.AddCell(PdfEncryptor.pc(fontSzamla10, 30.0f, 1, 0, 2, 0f, 2f, 0f, 0f, "Számlának nem minősül, ÁFA visszaigénylésére nem jogosít."));

                    doc.Add(pdfTable);


                    //
                    // --------------------   ÁFA adatok tábla
                    //
                    PdfPTable pdfTable1 = new PdfPTable(4);
                    widths = new float[] { 30f, 40f, 40f, 40f };
                    pdfTable1.SetWidths(widths);
                    pdfTable1.WidthPercentage = 100;
                    pdfTable1.SpacingBefore = 0.0f;
                    pdfTable1.SpacingAfter = 0.0f;


                    pdfTable1.AddCell(PdfEncryptor.pc(fontSzamla8b, 0f, 2, 1, 2, 0f, 2f, 0f, 0f, "Áfa kulcs\nVAT"));
                    pdfTable1.AddCell(PdfEncryptor.pc(fontSzamla8b, 0f, 2, 1, 2, 0f, 2f, 0f, 0f, "Adóalap\nTAX base"));
                    pdfTable1.AddCell(PdfEncryptor.pc(fontSzamla8b, 0f, 2, 1, 2, 0f, 2f, 0f, 0f, "Áfa értéke\nTotal VAT"));
                    pdfTable1.AddCell(PdfEncryptor.pc(fontSzamla8b, 0f, 2, 1, 2, 0f, 2f, 0f, 0f, "Bruttó\nGross value"));



                    foreach (DataRow row in rsAfa.dt.Rows)
                    {
                        pdfTable1.AddCell(PdfEncryptor.pc(fontSzamla8, 0f, 0, 1, 2, 0f, 2f, 0f, 2f, row["afaKey"].ToString()));
                        pdfTable1.AddCell(PdfEncryptor.pc(fontSzamla8, 0f, 0, 1, 2, 0f, 2f, 0f, 2f, String.Format("{0:#,0.00}", double.Parse(row["ossznetto"].ToString())) + penz));
                        pdfTable1.AddCell(PdfEncryptor.pc(fontSzamla8, 0f, 0, 1, 2, 0f, 2f, 0f, 2f, String.Format("{0:#,0.00}", double.Parse(row["afaertek"].ToString())) + penz));
                        pdfTable1.AddCell(PdfEncryptor.pc(fontSzamla8, 0f, 0, 1, 2, 0f, 2f, 0f, 2f, String.Format("{0:#,0.00}", double.Parse(row["osszbrutto"].ToString())) + penz));
                    }

                    //
                    // --------------------   Végösszeg számítása
                    //
                    PdfPTable pdfTable2 = new PdfPTable(2);
                    widths = new float[] { 40f, 60f };
                    pdfTable2.SetWidths(widths);
                    pdfTable2.WidthPercentage = 100;
                    pdfTable2.SpacingBefore = 0.0f;
                    pdfTable2.SpacingAfter = 0.0f;

                    pdfTable2.AddCell(PdfEncryptor.pc(fontSzamla8b, PdfEncryptor.mmToP(10.0f), 0, 2, 2, 0f, 0f, 0f, 0f, "Adóalap\nTAX base:"));
                    pdfTable2.AddCell(PdfEncryptor.pc(fontSzamla12, PdfEncryptor.mmToP(10.0f), 0, 2, 2, 0f, 0f, 0f, 0f, String.Format("{0:#,0.00}", double.Parse(szamla["ossznetto"].ToString())) + penz));
                    pdfTable2.AddCell(PdfEncryptor.pc(fontSzamla8b, PdfEncryptor.mmToP(10.0f), 0, 2, 2, 0f, 0f, 0f, 0f, "Áfa értéke\nTotal VAT:"));
                    pdfTable2.AddCell(PdfEncryptor.pc(fontSzamla12, PdfEncryptor.mmToP(10.0f), 0, 2, 2, 0f, 0f, 0f, 0f, String.Format("{0:#,0.00}", double.Parse(szamla["afaertek"].ToString())) + penz));
                    pdfTable2.AddCell(PdfEncryptor.pc(fontSzamla8b, PdfEncryptor.mmToP(10.0f), 0, 2, 2, 0f, 0f, 0f, 0f, "Bruttó számlaérték\nGross value:"));
                    pdfTable2.AddCell(PdfEncryptor.pc(fontSzamla12, PdfEncryptor.mmToP(10.0f), 0, 2, 2, 0f, 0f, 0f, 0f, String.Format("{0:#,0.00}", double.Parse(szamla["osszbrutto"].ToString())) + penz));



                    // Puts the VAT summary and the totals side by side. For a proforma the left
                    // cell is blank, so only the totals show.
                    PdfPTable buildtable = new PdfPTable(2);
                    widths = new float[] { 60f, 40f };
                    buildtable.SetWidths(widths);
                    buildtable.WidthPercentage = 100;
                    buildtable.SpacingBefore = 0f;
                    buildtable.SpacingAfter = 0f;
                    PdfPCell c1;
                    if (s_proforma != "True")
                        c1 = new PdfPCell(pdfTable1);
                    else
                        c1 = new PdfPCell(new Phrase(" "));
                    c1.Border = PdfPCell.NO_BORDER;
                    c1.VerticalAlignment = Element.ALIGN_MIDDLE;
                    buildtable.AddCell(c1);



                    PdfPCell c2 = new PdfPCell(pdfTable2);
                    c2.Border = PdfPCell.NO_BORDER;
                    c2.VerticalAlignment = Element.ALIGN_MIDDLE;
                    buildtable.AddCell(c2);
                    doc.Add(buildtable);

                    //
                    // --------------------   végszöveg
                    //
                    pdfTable = new PdfPTable(1);
                    pdfTable.WidthPercentage = 100;
                    pdfTable.SpacingBefore = 10f;
                    pdfTable.SpacingAfter = 0f;

                    if (szamla["fizmod"].ToString() == "Átutalás")
                        pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8, 0f, 0, 0, 0, 0f, 5f, 2f, 0f, rendelo["sz_kesedelmes"].ToString()));
                    if (szamla["fizmod"].ToString() == "Készpénz")
                        pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8, 0f, 0, 0, 0, 0f, 5f, 2f, 0f, rendelo["sz_megjegy"].ToString()));
                    pdfTable.AddCell(PdfEncryptor.pc(fontSzamla8, 0f, 0, 0, 0, 0f, 5f, 2f, 0f, rendelo["sz_bottomtext"].ToString()));
                    doc.Add(pdfTable);


                    // Closing the document finishes the PDF in mStream. The reader below needs the
                    // complete bytes, so this must come first.
                    doc.Close();

                    // This is the important part. You need to create a new *PdfReader* object, 
                    // initialize it with the bytes of the original generated PDF, get the page
                    // count and instantiate a *PdfStamper* object so that you can manipulate the 
                    // document directly.
                    // Furthermore, a *MemoryStream* object will be needed to catch the 
                    // re-generated PDF document in memory.
                    PdfReader reader = new PdfReader(mStream.ToArray());
                    // The total page count is needed before stamping so every footer can show
                    // "page/total".
                    int n = reader.NumberOfPages;

                    using (var ms = new MemoryStream())
                    {
                        PdfStamper stamper = new PdfStamper(reader, ms);

                        // iTextSharp page numbers start at 1, so the loop runs from 1 to n
                        // inclusive.
                        for (int page = 1; page <= n; page++)
                        {
                            PdfContentByte cb = stamper.GetOverContent(page);

                            cb.SaveState();
                            cb.BeginText();
                            cb.SetFontAndSize(bf, 8);
                            // The page counter starts at half the page width minus 10. The invoice
                            // number is right-aligned by subtracting its own width at size 8, and
                            // the fixed credit line starts at the left margin, all on the same
                            // baseline.
                            cb.SetTextMatrix(doc.PageSize.Width - doc.PageSize.Width / 2 - PdfEncryptor.mmToP(10.0f), PdfEncryptor.mmToP(10.0f));
                            cb.ShowText("Oldal./Page. " + page.ToString() + "/" + n.ToString());
                            cb.EndText();
                            cb.BeginText();
                            cb.SetFontAndSize(bf, 8);
                            cb.SetTextMatrix(doc.PageSize.Width - PdfEncryptor.mmToP(10.0f) - bf.GetWidthPoint(s_szamlaszam, 8), PdfEncryptor.mmToP(10.0f));
                            cb.ShowText(s_szamlaszam);
                            cb.EndText();
                            cb.BeginText();
                            cb.SetFontAndSize(bf, 8);
                            cb.SetTextMatrix(PdfEncryptor.mmToP(10.0f), PdfEncryptor.mmToP(10.0f));
                            cb.ShowText("Ezt a bizonylatot a Nordebex szoftver készítette.");
                            cb.EndText();
                            cb.RestoreState();

                            // Add lines (mimic header / footer with line).
                            cb.MoveTo(PdfEncryptor.mmToP(10.0f), PdfEncryptor.mmToP(13.0f));
                            cb.LineTo(doc.PageSize.Width - PdfEncryptor.mmToP(10.0f), PdfEncryptor.mmToP(13.0f));
                            cb.Stroke();


                        }
                        // Page numbers added, close stamper.
                        stamper.Close();
                        // Generate the byte array of the final PDF document.
                        byte[] bytes = ms.ToArray();
                        ms.Dispose();
                        mStream.Dispose();
                        // The file is written to a fixed path and overwritten on every call. A
                        // write failure is caught and reported as "ER-".
                        File.WriteAllBytes(vars.inifiledir + @"\Dokiplus\invoice\print.pdf", bytes);
                        // Success is signalled as "OK-" with no further data, and the caller finds
                        // the result at the fixed path.
                        cdHandler.sendCdMessage(wTitle, 3100, "OK-");
                    }
                }
            }
            catch (System.Exception error)
            {
                // Any failure, from a missing row to a font or file error, is logged and sent to
                // the window under code 3100.
                eeszt.errorLog.writeError(me, error.Message, error);
                cdHandler.sendCdMessage(wTitle, 3100, "ER-" + error.Message);
                return;
            }
            finally
            {
                // The connection is normally already closed and null. This closes it only when an
                // exception was thrown before the queries finished.
                if (mc != null && mc.mc != null) mc.Close();
            }

        }
        // *************************  invoiceToPdf  **********************************
    }
}
