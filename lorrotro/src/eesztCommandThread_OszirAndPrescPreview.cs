/*
 * Builds, sends, withdraws and queries microbiology results for OSZIR, and renders a prescription
 * preview as a PDF. OSZIRLeletKuldes turns an oszir_mikro_lelet row into XML through OSZIRXML and
 * posts it with the rendelo's client certificate. It then writes back the vizsgalat_azon it used,
 * which OSZIRLeletDelete and OSZIRLeletQuery later read from the same row. Each message handler
 * reads az and wTitle from msg and replies through cdHandler.sendCdMessage only when wTitle is not
 * empty. prescPreview loads one or a group of elozo rows, passes them to generatePrescriptionPdf,
 * and then opens or prints the written file.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using MySql.Data.MySqlClient;
using MySql.Data.Types;
using System.Security.Cryptography;
using System.Xml;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using eeszt;

namespace lorrotro
{
    public static partial class eesztCommandThread
     {
        #region OSZIR mikroszkópos lelet küldése
        /// <summary>
        /// Fills the embedded OSZIR_Mikro_Lelet template from one oszir_mikro_lelet row and returns
        /// the result as text. The ref parameter receives the vizsgalat_azon actually placed in the
        /// XML, so the caller can store a newly generated one. Every date column is cast to
        /// DateTime, so a DBNull there throws InvalidCastException. Any exception is logged
        /// together with the row's az and thrown again to the caller.
        /// </summary>
        public static string OSZIRXML(DataRow lelet, ref string vizsgalat_azon)
        {
            string functionname = "OSZIRXML";

            try
            {
                XmlDocument doc = new XmlDocument();

                // All setInner calls below write into this single document, which is serialized
                // only at the very end. A template that fails to parse throws here, before any row
                // value is read.
                doc.LoadXml(Properties.Resources.OSZIR_Mikro_Lelet);

                eeszt.XMLHelper.setInner(doc, "vizsgalo_labor_azon_tipus", lelet["vizsgalo_labor_azon_tipus"].ToString());
                eeszt.XMLHelper.setInner(doc, "vizsgalo_labor_azon", lelet["vizsgalo_labor_azon"].ToString());
                eeszt.XMLHelper.setInner(doc, "vizsgalo_labor_nev", lelet["vizsgalo_labor_nev"].ToString());

                vizsgalat_azon = "";
                // Worked case: an empty vizsgalat_azon column yields a fresh GUID in the
                // 36-character hyphenated form. A stored value is passed through unchanged, so
                // resending a row that was already sent keeps its original identifier.
                if (lelet["vizsgalat_azon"].ToString() == "") vizsgalat_azon = System.Guid.NewGuid().ToString(); else vizsgalat_azon = lelet["vizsgalat_azon"].ToString();
                eeszt.XMLHelper.setInner(doc, "vizsgalat_azon", vizsgalat_azon);

                // ToLocalTime converts values of kind Utc and Unspecified (the latter treated as
                // UTC) and leaves Local values as they are. The "yyyy.MM.dd" pattern gives a
                // four-digit year, then a two-digit month and day separated by dots, with no time
                // part.
                eeszt.XMLHelper.setInner(doc, "vizsgalat_kezdete", ((DateTime)lelet["vizsgalat_kezdete"]).ToLocalTime().ToString("yyyy.MM.dd"));
                eeszt.XMLHelper.setInner(doc, "vizsgalat_tipus_azon", lelet["vizsgalat_tipus_azon"].ToString());
                eeszt.XMLHelper.setInner(doc, "teritesi_kateg_azon", lelet["teritesi_kateg_azon"].ToString());
                eeszt.XMLHelper.setInner(doc, "bekuldo_azon_tipus", lelet["bekuldo_azon_tipus"].ToString());
                eeszt.XMLHelper.setInner(doc, "bekuldo_azon", lelet["bekuldo_azon"].ToString());
                eeszt.XMLHelper.setInner(doc, "bekuldo_nev", lelet["bekuldo_nev"].ToString());
                // When kuldo_labor_azon holds a value, the four kuldo_labor_* fields are filled
                // from the row. When it is empty, all four are written as empty strings.
                if (lelet["kuldo_labor_azon"].ToString() != "")
                {
                    eeszt.XMLHelper.setInner(doc, "kuldo_labor_azon_tipus", lelet["kuldo_labor_azon_tipus"].ToString());
                    eeszt.XMLHelper.setInner(doc, "kuldo_labor_azon", lelet["kuldo_labor_azon"].ToString());
                    eeszt.XMLHelper.setInner(doc, "kuldo_labor_nev", lelet["kuldo_labor_nev"].ToString());
                    eeszt.XMLHelper.setInner(doc, "kuldo_labor_minta_sorszam", lelet["kuldo_labor_minta_sorszam"].ToString());
                }
                else
                {
                    eeszt.XMLHelper.setInner(doc, "kuldo_labor_azon_tipus", "");
                    eeszt.XMLHelper.setInner(doc, "kuldo_labor_azon", "");
                    eeszt.XMLHelper.setInner(doc, "kuldo_labor_nev", "");
                    eeszt.XMLHelper.setInner(doc, "kuldo_labor_minta_sorszam", "");
                }
                eeszt.XMLHelper.setInner(doc, "kero_azon", lelet["kero_azon"].ToString());
                eeszt.XMLHelper.setInner(doc, "kero_nev", lelet["kero_nev"].ToString());
                eeszt.XMLHelper.setInner(doc, "validalo_azon", lelet["validalo_azon"].ToString());
                eeszt.XMLHelper.setInner(doc, "validalo_nev", lelet["validalo_nev"].ToString());
                eeszt.XMLHelper.setInner(doc, "validalas_datum", ((DateTime)lelet["validalas_datum"]).ToLocalTime().ToString("yyyy.MM.dd"));
                eeszt.XMLHelper.setInner(doc, "szero_vizsg_keres_rnev", lelet["szero_vizsg_keres_rnev"].ToString());
                eeszt.XMLHelper.setInner(doc, "szero_vizsg_keres_hnev", lelet["szero_vizsg_keres_hnev"].ToString());
                eeszt.XMLHelper.setInner(doc, "szero_keres_kateg_azon", lelet["szero_keres_kateg_azon"].ToString());
                eeszt.XMLHelper.setInner(doc, "szero_keres_kateg_nev", lelet["szero_keres_kateg_nev"].ToString());
                eeszt.XMLHelper.setInner(doc, "szero_keres_modszer_azon", lelet["szero_keres_modszer_azon"].ToString());
                eeszt.XMLHelper.setInner(doc, "szero_keres_modszer_nev", lelet["szero_keres_modszer_nev"].ToString());
                eeszt.XMLHelper.setInner(doc, "beteg_nem_azon", lelet["beteg_nem_azon"].ToString());
                eeszt.XMLHelper.setInner(doc, "beteg_nem_nev", lelet["beteg_nem_nev"].ToString());
                eeszt.XMLHelper.setInner(doc, "taj_azon", lelet["taj_azon"].ToString());
                eeszt.XMLHelper.setInner(doc, "beteg_taj", lelet["beteg_taj"].ToString());
                // Name and address fields are entity-escaped by XMLHelper.esc. Phone and email
                // further down get the same escaping through a Replace chain.
                eeszt.XMLHelper.setInner(doc, "beteg_nev", eeszt.XMLHelper.esc(lelet["beteg_nev"].ToString()));
                eeszt.XMLHelper.setInner(doc, "beteg_szuldat", ((DateTime)lelet["beteg_szuldat"]).ToLocalTime().ToString("yyyy.MM.dd"));
                eeszt.XMLHelper.setInner(doc, "beteg_anonim_azon", lelet["beteg_anonim_azon"].ToString());
                eeszt.XMLHelper.setInner(doc, "beteg_allampolg_azon", lelet["beteg_allampolg_azon"].ToString());
                eeszt.XMLHelper.setInner(doc, "beteg_allampolg_nev", lelet["beteg_allampolg_nev"].ToString());
                eeszt.XMLHelper.setInner(doc, "beteg_orszag_azon", lelet["beteg_orszag_azon"].ToString());
                eeszt.XMLHelper.setInner(doc, "beteg_orszag_nev", lelet["beteg_orszag_nev"].ToString());
                eeszt.XMLHelper.setInner(doc, "beteg_cim_irsz", eeszt.XMLHelper.esc(lelet["beteg_cim_irsz"].ToString()));
                eeszt.XMLHelper.setInner(doc, "beteg_cim_telepules", eeszt.XMLHelper.esc(lelet["beteg_cim_telepules"].ToString()));
                eeszt.XMLHelper.setInner(doc, "beteg_cim_utca_hsz", eeszt.XMLHelper.esc(lelet["beteg_cim_utca_hsz"].ToString()));
                eeszt.XMLHelper.setInner(doc, "beteg_bno_azon", lelet["beteg_bno_azon"].ToString());
                eeszt.XMLHelper.setInner(doc, "beteg_bno_nev", lelet["beteg_bno_nev"].ToString());
                eeszt.XMLHelper.setInner(doc, "minta_sorszam", lelet["minta_sorszam"].ToString());
                // This timestamp and lelet_kiadas_idopont below also carry the time, written as
                // 24-hour "HH:mm" after the date.
                eeszt.XMLHelper.setInner(doc, "minta_vetel_idopont", ((DateTime)lelet["minta_vetel_idopont"]).ToLocalTime().ToString("yyyy.MM.dd HH:mm"));
                eeszt.XMLHelper.setInner(doc, "minta_tipus_kateg_azon", lelet["minta_tipus_kateg_azon"].ToString());
                eeszt.XMLHelper.setInner(doc, "minta_tipus_kateg_nev", lelet["minta_tipus_kateg_nev"].ToString());
                eeszt.XMLHelper.setInner(doc, "minta_nev", lelet["minta_nev"].ToString());
                eeszt.XMLHelper.setInner(doc, "korokozo_azon", lelet["korokozo_azon"].ToString());
                eeszt.XMLHelper.setInner(doc, "korokozo_nev", lelet["korokozo_nev"].ToString());
                eeszt.XMLHelper.setInner(doc, "lelet_kiadas_idopont", ((DateTime)lelet["lelet_kiadas_idopont"]).ToLocalTime().ToString("yyyy.MM.dd HH:mm"));
                eeszt.XMLHelper.setInner(doc, "szero_eredmeny", lelet["szero_eredmeny"].ToString());
                eeszt.XMLHelper.setInner(doc, "minosites_azon", lelet["minosites_azon"].ToString());
                eeszt.XMLHelper.setInner(doc, "minosites_nev", lelet["minosites_nev"].ToString());
                eeszt.XMLHelper.setInner(doc, "szero_ertekeles", lelet["szero_ertekeles"].ToString());
                eeszt.XMLHelper.setInner(doc, "szero_ertekeles_jarvkod_azon", lelet["szero_ertekeles_jarvkod_azon"].ToString());
                eeszt.XMLHelper.setInner(doc, "teny_mikroszkop_eredmeny", lelet["teny_mikroszkop_eredmeny"].ToString());
                eeszt.XMLHelper.setInner(doc, "teny_szoveges_eredmeny", lelet["teny_szoveges_eredmeny"].ToString());
                // The replacements run in this order so that '&' is escaped first. For example,
                // "a<b" becomes "a&lt;b". If '&' were replaced after '<', the result would turn
                // into "a&amp;lt;b".
                eeszt.XMLHelper.setInner(doc, "beteg_telefonszam", lelet["beteg_telefonszam"].ToString().Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;"));
                eeszt.XMLHelper.setInner(doc, "beteg_email", lelet["beteg_email"].ToString().Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;"));
                eeszt.XMLHelper.setInner(doc, "virusvarians_azon", lelet["virusvarians_azon"].ToString());
                eeszt.XMLHelper.setInner(doc, "virusvarians_nev", lelet["virusvarians_nev"].ToString());
                // tipizalo and hatoanyag are written as empty strings whatever the row holds,
                // because neither is read from the row.
                eeszt.XMLHelper.setInner(doc, "tipizalo", "");
                eeszt.XMLHelper.setInner(doc, "hatoanyag", "");

                // On an XmlDocument, InnerXml returns the markup of all its child nodes, including
                // any XML declaration the template carries.
                return doc.InnerXml;

            }
            catch (System.Exception e)
            {
                eeszt.errorLog.writeError("OSZIR lelet XML hiba. oszir_mikro_lelet.az=", lelet["az"].ToString());
                // Rethrowing hands the failure to the caller's catch block. In OSZIRLeletKuldes,
                // that catch block reports the failure or turns it into "_".
                throw e;
            }

        }
        #endregion

        /// <summary>
        /// Sends the result row named by "az", built with OSZIRXML, with the "addLeletek"
        /// operation. It stores vizsgalat_azon and the raw reply in status_resp and moves NNKNotify
        /// off 4: 1 when NNK accepts the result, 3 when it refuses it. It reports to wTitle under
        /// code 6002 only when the message has one; without one (the NNK cycle) a failure is
        /// logged here and thrown on as "_", which the cycle does not log again.
        /// </summary>
        public static void OSZIRLeletKuldes(string msg)
        {
            string functionname = "OSZIRLeletKuldes";

            // An empty wTitle switches off every sendCdMessage call in this method, including the
            // one in the catch block.
            string az = getStringParam(msg, "az");
            string wTitle = getStringParam(msg, "wTitle");

            try
            {
                myConn conn = new myConn("mc1", true, "");
                // This throw, like every later failure, jumps to the catch block. That means the
                // row is left without an update.
                if (!conn.active) throw new Exception(conn.errorString);

                getMyData data = new getMyData("SELECT * FROM oszir_mikro_lelet WHERE az=@az", conn.mc, new MySqlParameter("@az", az));
                // Rows[0] throws when no row matches az, so an unknown az ends in the catch block
                // without any request being sent.
                DataRow dr = data.dt.Rows[0];

                string vizsgalat_azon = "";
                // The XML is built before the certificate is loaded, so a row with bad data fails
                // before any network work is done.
                string req = OSZIRXML(dr, ref vizsgalat_azon);

                getMyData rendeloData = new getMyData("SELECT useNNKCert, NNKCert, NNKCertPw FROM rendelo WHERE az=@r_az", conn.mc, new MySqlParameter("@r_az", dr["r_az"]));
                DataRow rendelo = rendeloData.dt.Rows[0];
                // The certificate is built from the stored bytes and password before useNNKCert is
                // checked. A DBNull blob fails the cast here, and a wrong password fails
                // certificate loading, even for a rendelo that would be refused below.
                X509Certificate2 nnkCert = new X509Certificate2((byte[])rendelo["NNKCert"], rendelo["NNKCertPw"].ToString());
                rendeloData = null;

                // Only the exact text "True" lets sending continue. Any other value raises an
                // exception, which is reported like every other error.
                if (rendelo["useNNKCert"].ToString() != "True")
                    throw new Exception("A rendelő nem használ NNK tanúsítványt (rendelo.useNNKCert), a lelet nem küldhető.");

                // ServicePointManager.SecurityProtocol is process-wide, so this setting also
                // applies to other HTTP requests the process makes afterwards.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(vars.oszirMikroEndpoint);
                // All three OSZIR methods post to the same vars.oszirMikroEndpoint. The Operation
                // header chooses the action, which is addLeletek here.
                request.Headers.Clear();
                request.Headers.Add("Operation", "addLeletek");
                request.ContentType = "application/soap+xml;charset=\"utf-8\"";
                request.Accept = "application/soap+xml";
                request.Method = "POST";
                request.ClientCertificates.Add(nnkCert);
                // The timeout is in milliseconds, so it is 100 seconds. It covers both
                // GetRequestStream and GetResponse.
                request.Timeout = 100000;

                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(req);
                // The request is written out before it is sent, so it is available even when
                // sending fails.
                eeszt.errorLog.writeDebugFile("OSZIRLeletKuldes_req.xml", req);

                using (Stream reqStream = request.GetRequestStream())
                {
                    reqStream.Write(bytes, 0, bytes.Length);
                }
                bytes = null;

                string resp = String.Empty;
                // GetResponse throws WebException for a non-success HTTP status. A fault returned
                // that way reaches the catch block, and NNKNotify and status_resp keep their
                // earlier values.
                using (WebResponse response = request.GetResponse())
                using (var sr = new StreamReader(response.GetResponseStream()))
                {
                    resp = sr.ReadToEnd();
                }
                eeszt.errorLog.writeDebugFile("OSZIRLeletKuldes_resp.xml", resp);

                string op = "";
                string errorcode = "";
                string errormessage = "";
                XmlDocument resDoc = new XmlDocument();
                // A reply that is not well-formed XML throws here, which also leaves the row
                // without an update.
                resDoc.LoadXml(resp);
                XmlElement resDocEl = resDoc.DocumentElement;

                // Each of the three values comes from the first element with that tag name
                // anywhere in the reply. A value stays "" when its element is absent. InnerXml is
                // compared as exact text, so only "true" counts as success.
                XmlNodeList resPar = resDocEl.GetElementsByTagName("sikeresMuvelet");
                if (resPar.Count > 0) op = resPar.Item(0).InnerXml;
                resPar = resDocEl.GetElementsByTagName("hibaKod");
                if (resPar.Count > 0) errorcode = resPar.Item(0).InnerXml;
                resPar = resDocEl.GetElementsByTagName("hibaUzenet");
                if (resPar.Count > 0) errormessage = resPar.Item(0).InnerXml;

                // Accepted only with sikeresMuvelet true and no error; anything else is a refusal.
                string notify = (op == "true" && errorcode == "" && errormessage == "") ? "1" : "3";

                // A single parameterized UPDATE stores the identifier, the raw reply and the new
                // NNKNotify value together, for example "1" after a clean reply and "3" after one
                // that carries a hibaKod.
                MySqlCommand updC = new MySqlCommand();
                updC.Connection = conn.mc;
                updC.CommandText = "UPDATE oszir_mikro_lelet SET vizsgalat_azon=@vizsgalat_azon, status_resp=@status_resp, NNKNotify=@NNKNotify WHERE az=@az";
                updC.Parameters.AddWithValue("@vizsgalat_azon", vizsgalat_azon);
                updC.Parameters.AddWithValue("@status_resp", resp);
                updC.Parameters.AddWithValue("@NNKNotify", notify);
                updC.Parameters.AddWithValue("@az", az);
                updC.ExecuteNonQuery();
                updC = null;
                conn.Close();

                // Reply text: on acceptance, "OK-vizsgalatAzon:" followed by the identifier. On
                // refusal, "ER-" followed by the error code and message read from the reply, with
                // empty parts when those elements were missing.
                if (wTitle != "")
                {
                    if (notify == "1")
                        cdHandler.sendCdMessage(wTitle, 6002, "OK-vizsgalatAzon:" + vizsgalat_azon);
                    else
                        cdHandler.sendCdMessage(wTitle, 6002, "ER-Hibakód:" + errorcode + ", Hibaüzenet:" + errormessage);
                }
            }
            catch (Exception err)
            {
                eeszt.errorLog.writeError(functionname, err.Message, err);
                if (wTitle != "")
                    cdHandler.sendCdMessage(wTitle, 6002, "ER-" + err.Message);
                else
                    throw new Exception("_");
            }
        }

        /// <summary>
        /// Withdraws a sent result. It fills the OSZIR_Mikro_Lelet_Delete template with four values
        /// from the oszir_mikro_lelet row and posts it with Operation leletekVisszavonasa,
        /// reporting under 6004. It never writes to the database and never rethrows. When
        /// useNNKCert is not "True", it neither sends nor replies. A reply whose sikeresMuvelet is
        /// neither "true" nor "false" is only stored in the debug file.
        /// </summary>
        public static void OSZIRLeletDelete(string msg)
        {
            string functionname = "OSZIRLeletDelete";

            string az = getStringParam(msg, "az");
            string wTitle = getStringParam(msg, "wTitle");
            // conn is declared outside try so that the finally block can close it on every path.
            myConn conn = null;

            try {
                XmlDocument req = new XmlDocument();
                // The template is parsed first, so a malformed resource fails before any database
                // access.
                req.LoadXml(Properties.Resources.OSZIR_Mikro_Lelet_Delete);

                conn = new myConn("mc1", true, "");

                // az is escaped and placed inside a quoted literal. Rows[0] below throws when
                // nothing matches, and that ends in the ER- reply.
                getMyData data = new getMyData("SELECT " +
                                                    "* " +
                                                "FROM " +
                                                    "oszir_mikro_lelet " +
                                                "WHERE " +
                                                    "oszir_mikro_lelet.az='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(az) + "'"
                                                , conn.mc);


                DataRow dr = data.dt.Rows[0];


                eeszt.XMLHelper.setInner(req, "mintaSorszam", dr["minta_sorszam"].ToString());
                // vizsgalat_azon is whatever OSZIRLeletKuldes stored for this row. A row that was
                // never sent gives an empty value here, and the empty value is sent.
                eeszt.XMLHelper.setInner(req, "vizsgalatAzon", dr["vizsgalat_azon"].ToString());
                eeszt.XMLHelper.setInner(req, "vizsgaloLaborAzon", dr["vizsgalo_labor_azon"].ToString());
                eeszt.XMLHelper.setInner(req, "vizsgaloLaborAzonTipus", dr["vizsgalo_labor_azon_tipus"].ToString());

                getMyData rendeloData = new getMyData("SELECT useNNKCert, NNKCert, NNKCertPw FROM rendelo WHERE az=\"" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(dr["r_az"].ToString()) + "\"", conn.mc);
                DataRow rendelo = rendeloData.dt.Rows[0];
                // As in sending, the certificate is loaded before the useNNKCert check, so a
                // missing blob or a wrong password fails here.
                X509Certificate2 nnkCert = new X509Certificate2((byte[])rendelo["NNKCert"], rendelo["NNKCertPw"].ToString());
                rendeloData = null;

                //send soap message to endpoint
                if (rendelo["useNNKCert"].ToString() == "True" && nnkCert != null)
                {

                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    HttpWebRequest request;
                    request = (HttpWebRequest)WebRequest.Create(vars.oszirMikroEndpoint);
                    request.Headers.Clear();
                    request.Headers.Add("Operation", "leletekVisszavonasa");
                    request.ContentType = "application/soap+xml;charset=\"utf-8\"";
                    request.Accept = "application/soap+xml";
                    request.Method = "POST";
                    request.ClientCertificates.Add(nnkCert);
                    request.Timeout = 100000;


                    // Create POST data and convert it to a byte array.
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(req.OuterXml);

                    // CreateDirectory does nothing if the folder already exists. File.Create
                    // truncates, so each withdrawal overwrites the previous request and response
                    // copies.
                    Directory.CreateDirectory(vars.inifiledir + "\\Nordebex\\eesztErrorLog\\Debug");
                    using (FileStream f = File.Create(vars.inifiledir + "\\Nordebex\\eesztErrorLog\\Debug\\OSZIRLeletDelete_req.xml"))
                    {
                        f.Write(bytes, 0, bytes.Length);
                        f.Close();
                    }

                    Stream reqStream = request.GetRequestStream();
                    using (var sw = new System.IO.StreamWriter(reqStream))
                    {
                        reqStream.Write(bytes, 0, bytes.Length);
                    }
                    bytes = null;

                    string resp = String.Empty;
                    // An HTTP error status throws WebException here. It is reported as "ER-" with
                    // the exception text, not with the reply's fields.
                    WebResponse response = request.GetResponse();
                    using (var sr = new StreamReader(response.GetResponseStream()))
                    {
                        resp = sr.ReadToEnd();
                    }

                    // The response string is re-encoded as UTF-8 only so that it can be saved to
                    // the debug file.
                    byte[] respBytes = System.Text.Encoding.UTF8.GetBytes(resp);

                    using (FileStream f = File.Create(vars.inifiledir + "\\Nordebex\\eesztErrorLog\\Debug\\OSZIRLeletDelete_resp.xml"))
                    {
                        f.Write(respBytes, 0, respBytes.Length);
                        f.Close();
                    }



                    string op = "";
                    XmlDocument resDoc = new XmlDocument();
                    resDoc.LoadXml(resp);
                    XmlElement resDocEl = resDoc.DocumentElement;

                    XmlNodeList resPar = resDocEl.GetElementsByTagName("sikeresMuvelet");
                    if (resPar.Count > 0) op = resPar.Item(0).InnerXml;

                    // Worked cases for op "true": hibaKod "501" with message X sends
                    // "OK-Üzenet:X". Any other code or message sends "ER-Hibakód:…, Hibaüzenet:…".
                    // With no code and no message, the value of sikeresVisszavonas is sent after
                    // "OK-sikeresVisszavonas:".
                    if (op == "true")	//METHOD OK
                    {
                        // The reply is only examined when there is someone to notify. With an
                        // empty wTitle, the response exists only in the debug file.
                        if (wTitle != "")
                        {
                            string errorcode = "";
                            string errormessage = "";
                            string sikeresVisszavonas = "";

                            resPar = resDocEl.GetElementsByTagName("hibaKod"); //ha volt hibakód
                            if (resPar.Count > 0) errorcode = resPar.Item(0).InnerXml;

                            resPar = resDocEl.GetElementsByTagName("hibaUzenet"); //ha volt hibaüzenet
                            if (resPar.Count > 0) errormessage = resPar.Item(0).InnerXml;

                            if (errorcode != "" || errormessage != "")
                            {
                                // Code "501" is reported with the OK- prefix, so the caller treats
                                // it as success while still receiving the message text.
                                if (errorcode == "501")
                                    cdHandler.sendCdMessage(wTitle, 6004, "OK-Üzenet:" + errormessage);
                                else
                                    cdHandler.sendCdMessage(wTitle, 6004, "ER-Hibakód:" + errorcode + ", Hibaüzenet:" + errormessage);

                            }
                            else
                            {
                                resPar = resDocEl.GetElementsByTagName("sikeresVisszavonas"); //sikeres visszavonás
                                if (resPar.Count > 0) sikeresVisszavonas = resPar.Item(0).InnerXml;

                                cdHandler.sendCdMessage(wTitle, 6004, "OK-sikeresVisszavonas:" + sikeresVisszavonas);
                            }
                        }

                    }

                    // With op "false", the same "501" rule applies. Any other error sends "ER-"
                    // with only the message, without the code that the "true" branch includes.
                    if (op == "false")          //METHOD NOK
                    {
                        if (wTitle != "")
                        {
                            string errorcode = "";
                            string errormessage = "";

                            resPar = resDocEl.GetElementsByTagName("hibaKod"); //hibakód
                            if (resPar.Count > 0) errorcode = resPar.Item(0).InnerXml;

                            resPar = resDocEl.GetElementsByTagName("hibaUzenet");
                            if (resPar.Count > 0) errormessage = resPar.Item(0).InnerXml;

                            if (errorcode == "501")
                                cdHandler.sendCdMessage(wTitle, 6004, "OK-Üzenet:" + errormessage);
                            else
                                cdHandler.sendCdMessage(wTitle, 6004, "ER-" + errormessage);

                        }
                    }
                }
                   
            }
            catch (Exception err)
            {
                // Errors stop here. Unlike OSZIRLeletKuldes, a call with an empty wTitle leaves a
                // trace only in the error log.
                eeszt.errorLog.writeError(functionname, err.Message, err);
                if (wTitle != "")
                    cdHandler.sendCdMessage(wTitle, 6004, "ER-" + err.Message);
            }
            finally
            {
                if (conn != null && conn.mc != null) conn.Close();
            }
        }

        /// <summary>
        /// Queries the state of a sent result. It fills the OSZIR_Mikro_Lelet_Query template and
        /// posts it with Operation leletAllapotLekerdezes, reporting under 6003. Once the reply has
        /// been parsed, the raw reply replaces status_resp whatever its outcome. This overwrites
        /// the reply that sending stored there, and NNKNotify is left untouched. When useNNKCert is
        /// not "True", nothing is sent, nothing is stored and no reply is made.
        /// </summary>
        public static void OSZIRLeletQuery(string msg)
        {
            string functionname = "OSZIRLeletQuery";

            string az = getStringParam(msg, "az");
            string wTitle = getStringParam(msg, "wTitle");
            myConn conn = null;

            try
            {
                XmlDocument req = new XmlDocument();
                req.LoadXml(Properties.Resources.OSZIR_Mikro_Lelet_Query);

                conn = new myConn("mc1", true, "");

                getMyData data = new getMyData("SELECT " +
                                                   "* " +
                                               "FROM " +
                                                   "oszir_mikro_lelet " +
                                               "WHERE " +
                                                   "oszir_mikro_lelet.az='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(az) + "'"
                                               , conn.mc);


                DataRow dr = data.dt.Rows[0];

                // The query identifies the result by the same four values that the withdrawal
                // uses, so it depends on the vizsgalat_azon that sending stored.
                eeszt.XMLHelper.setInner(req, "mintaSorszam", dr["minta_sorszam"].ToString());
                eeszt.XMLHelper.setInner(req, "vizsgalatAzon", dr["vizsgalat_azon"].ToString());
                eeszt.XMLHelper.setInner(req, "vizsgaloLaborAzon", dr["vizsgalo_labor_azon"].ToString());
                eeszt.XMLHelper.setInner(req, "vizsgaloLaborAzonTipus", dr["vizsgalo_labor_azon_tipus"].ToString());


                getMyData rendeloData = new getMyData("SELECT useNNKCert, NNKCert, NNKCertPw FROM rendelo WHERE az=\"" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(dr["r_az"].ToString()) + "\"", conn.mc);
                DataRow rendelo = rendeloData.dt.Rows[0];
                X509Certificate2 nnkCert = new X509Certificate2((byte[])rendelo["NNKCert"], rendelo["NNKCertPw"].ToString());
                rendeloData = null;

                //send soap message to endpoint
                if (rendelo["useNNKCert"].ToString() == "True" && nnkCert != null)
                {

                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    System.Net.HttpWebRequest request;
                    request = (HttpWebRequest)WebRequest.Create(vars.oszirMikroEndpoint);
                    request.Headers.Clear();
                    request.Headers.Add("Operation", "leletAllapotLekerdezes");
                    request.ContentType = "application/soap+xml;charset=\"utf-8\"";
                    request.Accept = "application/soap+xml";
                    request.Method = "POST";
                    request.ClientCertificates.Add(nnkCert);
                    request.Timeout = 100000;

                    // Create POST data and convert it to a byte array.
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(req.OuterXml);

                    // Unlike OSZIRLeletDelete, no copy of the outgoing request is written to disk.
                    Stream reqStream = request.GetRequestStream();
                    using (var sw = new System.IO.StreamWriter(reqStream))
                    {
                        reqStream.Write(bytes, 0, bytes.Length);
                    }
                    bytes = null;

                    string resp = String.Empty;
                    WebResponse response = request.GetResponse();
                    using (var sr = new StreamReader(response.GetResponseStream()))
                    {
                        resp = sr.ReadToEnd();
                    }

                    byte[] respBytes = System.Text.Encoding.UTF8.GetBytes(resp);

                    // Every status query overwrites the same MIKRO_resp.xml file.
                    Directory.CreateDirectory(vars.inifiledir + "\\Nordebex\\eesztErrorLog\\Debug");
                    using (FileStream f = File.Create(vars.inifiledir + "\\Nordebex\\eesztErrorLog\\Debug\\MIKRO_resp.xml"))
                    {
                        f.Write(respBytes, 0, respBytes.Length);
                        f.Close();
                    }




                    string op = "";
                    string sikeresVisszavonas = "";
                    XmlDocument resDoc = new XmlDocument();
                    resDoc.LoadXml(resp);
                    XmlElement resDocEl = resDoc.DocumentElement;

                    XmlNodeList resPar = resDocEl.GetElementsByTagName("sikeresMuvelet");
                    if (resPar.Count > 0) op = resPar.Item(0).InnerXml;

                    // Worked case: op "true", no error, and sikeresVisszavonas "true" sends
                    // "OK-Sikeres lekérdezés:igen", a CRLF, and "státusz: VISSZAVONT!!!". A
                    // missing or non-"true" sikeresVisszavonas gives "státusz: AKTÍV" instead.
                    if (op == "true")	//METHOD OK
                    {
                        if (wTitle != "")
                        {
                            string errorcode = "";
                            string errormessage = "";

                            resPar = resDocEl.GetElementsByTagName("hibaKod"); //ha volt hibakód
                            if (resPar.Count > 0) errorcode = resPar.Item(0).InnerXml;

                            resPar = resDocEl.GetElementsByTagName("hibaUzenet"); //ha volt hibaüzenet
                            if (resPar.Count > 0) errormessage = resPar.Item(0).InnerXml;

                            // There is no special case for code "501" here. Any code or message
                            // gives an ER- reply.
                            if (errorcode != "" || errormessage != "")
                                cdHandler.sendCdMessage(wTitle, 6003, "ER-Hibakód:" + errorcode + ", Hibaüzenet:" + errormessage);
                            else
                            {
                                resPar = resDocEl.GetElementsByTagName("sikeresVisszavonas"); //Sikeres lekérdezés ha nincs hiba
                                if (resPar.Count > 0) sikeresVisszavonas = resPar.Item(0).InnerXml;

                                string statusText = "Sikeres lekérdezés:";
                                if (op == "true")
                                {
                                    statusText += "igen\r\n";
                                    if (sikeresVisszavonas == "true") statusText += "státusz: VISSZAVONT!!!";
                                    else statusText += "státusz: AKTÍV";
                                }
                                else statusText += "nem\r\n";

                                cdHandler.sendCdMessage(wTitle, 6003, "OK-" + statusText);
                            }
                        }

                    }

                    // A "false" result is reported with fixed text, without any code or message
                    // from the reply.
                    if (op == "false")          //METHOD NOK
                    {
                        if (wTitle != "")
                        {
                            cdHandler.sendCdMessage(wTitle, 6003, "ER-Ismeretlen hiba");

                        }
                    }

                    // This check runs after the reply message has gone out. When the connection is
                    // inactive, the error is logged and the reply is not stored.
                    if (!conn.active)
                    {
                        eeszt.errorLog.writeError(functionname, conn.errorString);
                        return;
                    }

                    MySqlCommand updC;
                    updC = new MySqlCommand();
                    updC.Connection = conn.mc;
                    // Both values are escaped and placed inside quoted literals. Only status_resp
                    // changes, and it now holds the latest query reply.
                    updC.CommandText = "UPDATE " +
                                            "oszir_mikro_lelet " +
                                       "SET " +
                                            "status_resp='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(resp) + "' " +
                                       " WHERE " +
                                            "az='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(az) + "'";
                    updC.ExecuteNonQuery();
                    updC = null;

                }
            }
            catch (Exception err)
            {
                eeszt.errorLog.writeError(functionname, err.Message, err);
                if (wTitle != "")
                    cdHandler.sendCdMessage(wTitle, 6003, "ER-" + err.Message);
            }
            finally
            {
                if (conn != null && conn.mc != null) conn.Close();
            }
        }

        /// <summary>
        /// Renders the felirasi_igazolas PDF for the elozo row whose IND equals az, or for that
        /// row's whole eeCsoportId group, then opens or prints it. group and print take effect only
        /// when they are exactly "True". Replies under 10001 use an "OK-" or "ER-" prefix. The
        /// database connection is closed before any viewer starts.
        /// </summary>
        public static void prescPreview(string msg)
        {
            string functionname = "prescPreview";

            string az = getStringParam(msg, "az");
            string wTitle = getStringParam(msg, "wTitle");
            string group = getStringParam(msg, "group");
            string print = getStringParam(msg, "print");
            myConn conn = null;

            try
            {
                // A missing az is logged and, when wTitle is set, reported. The method then
                // returns before a connection is opened.
                if (string.IsNullOrEmpty(az))
                {
                    eeszt.errorLog.writeError(functionname, "Hiányzó 'az' paraméter");
                    if (wTitle != "")
                        cdHandler.sendCdMessage(wTitle, 10001, "ER-Hiányzó 'az' paraméter");
                    return;
                }

                conn = new myConn("mc1", true, "");
                // An inactive connection is only logged. Unlike the other early exits, it sends no
                // reply to wTitle.
                if (!conn.active)
                {
                    eeszt.errorLog.writeError(functionname, conn.errorString);
                    return;
                }

                // The LEFT JOINs keep the elozo row when its eset, karton, users or rendelo row is
                // missing, and those columns then read as DBNull. The group query repeats this
                // exact column list, so generatePrescriptionPdf gets the same shape on both paths.
                string query = "SELECT elozo.*, karton.nev AS betegnev, karton.TAJ, karton.szül, karton.irsz, karton.hely, karton.utca, karton.hsz, karton.anyja, karton.Neme, karton.AZ_TIP, karton.EU, karton.Kgy, karton.érv, eset.naplo, eset.kezd, eset.ido, eset.users_az, eset.r_az, users.orvos_neve, users.pecset, rendelo.szolg_nev, rendelo.r_neve, rendelo.r_irsz, rendelo.r_varos, rendelo.r_utca_hsz, rendelo.r_azon, rendelo.r_tel, rendelo.euszolgaz FROM elozo LEFT JOIN eset ON elozo.kapcs = eset.az LEFT JOIN karton ON eset.kapcs = karton.az LEFT JOIN users ON eset.users_az = users.az LEFT JOIN rendelo ON eset.r_az = rendelo.az WHERE elozo.IND = '" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(az) + "'";
                getMyData dataObj = new getMyData(query, conn.mc);

                if (dataObj.dt.Rows.Count == 0)
                {
                    eeszt.errorLog.writeError(functionname, "Nem található elozo rekord: " + az);
                    if (wTitle != "")
                        cdHandler.sendCdMessage(wTitle, 10001, "ER-Nem található elozo rekord");
                    return;
                }

                DataRow row = dataObj.dt.Rows[0];
                // DBNull.ToString() returns "", so a row without eeCsoportId gives an empty
                // csoportId and skips the group query.
                string csoportId = row["eeCsoportId"].ToString();

                DataTable prescriptions = new DataTable();

                // Worked cases: group "True" with csoportId "G1" loads every elozo row sharing
                // "G1". group "True" with an empty id, or any other group value, keeps the rows of
                // the first query.
                if (group == "True" && !string.IsNullOrEmpty(csoportId))
                {
                    query = "SELECT elozo.*, karton.nev AS betegnev, karton.TAJ, karton.szül, karton.irsz, karton.hely, karton.utca, karton.hsz, karton.anyja, karton.Neme, karton.AZ_TIP, karton.EU, karton.Kgy, karton.érv, eset.naplo, eset.kezd, eset.ido, eset.users_az, eset.r_az, users.orvos_neve, users.pecset, rendelo.szolg_nev, rendelo.r_neve, rendelo.r_irsz, rendelo.r_varos, rendelo.r_utca_hsz, rendelo.r_azon, rendelo.r_tel, rendelo.euszolgaz FROM elozo LEFT JOIN eset ON elozo.kapcs = eset.az LEFT JOIN karton ON eset.kapcs = karton.az LEFT JOIN users ON eset.users_az = users.az LEFT JOIN rendelo ON eset.r_az = rendelo.az WHERE elozo.eeCsoportId = '" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(csoportId) + "'";
                    dataObj = new getMyData(query, conn.mc);
                    prescriptions = dataObj.dt;
                }
                else
                {
                    prescriptions = dataObj.dt;
                }

                // The output path is fixed, so each preview overwrites the previous file.
                string outputPath = vars.inifiledir + "\\Nordebex\\felirasi_igazolas.pdf";

                // The connection is passed on because each item is rendered with it.
                generatePrescriptionPdf(prescriptions, outputPath, csoportId, conn);

                conn.Close();
                // Setting conn to null stops the finally block from closing the connection a
                // second time.
                conn = null;

                string spvPath = System.IO.Path.Combine(getNordebexStartupDir(wTitle), "spv.exe");
                // With spv.exe present, print mode passes "-print-to-default". Without it, both
                // modes call Process.Start on the PDF, which opens it with the system's default
                // handler instead of printing. The path is quoted so that spaces survive.
                if (print == "True")
                {
                    if (System.IO.File.Exists(spvPath))
                        startSpvInForeground(spvPath, "-print-to-default \"" + outputPath + "\"");
                    else
                        System.Diagnostics.Process.Start(outputPath);
                }
                else
                {
                    if (System.IO.File.Exists(spvPath))
                        startSpvInForeground(spvPath, "\"" + outputPath + "\"");
                    else
                        System.Diagnostics.Process.Start(outputPath);
                }

                // Success is reported once the viewer has been started. A launch that throws goes
                // to the catch block and becomes an ER- reply.
                if (wTitle != "")
                    cdHandler.sendCdMessage(wTitle, 10001, "OK-");
            }
            catch (System.Exception err)
            {
                eeszt.errorLog.writeError(functionname, err.Message, err);
                if (wTitle != "")
                    cdHandler.sendCdMessage(wTitle, 10001, "ER-" + err.Message);
            }
            finally
            {
                if (conn != null && conn.mc != null) conn.Close();
            }
        }

        /// <summary>
        /// Lays out an A4 document in memory with margins of 36 points left and right, 20 at the
        /// top and 50 at the bottom. It adds a header from the first row, one block per row, and a
        /// signature section, then writes the bytes to outputPath. The file is written only after
        /// the document closes, so a failure partway through leaves the earlier file in place.
        /// </summary>
        private static void generatePrescriptionPdf(DataTable prescriptions, string outputPath, string csoportId, myConn mc)
        {
            string functionname = "generatePrescriptionPdf";

            using (MemoryStream ms = new MemoryStream())
            {
                iTextSharp.text.Document document = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4, 36, 36, 20, 50);
                iTextSharp.text.pdf.PdfWriter writer = iTextSharp.text.pdf.PdfWriter.GetInstance(document, ms);

                // The first row supplies the header and signature data. An empty table throws
                // here.
                DataRow firstRow = prescriptions.Rows[0];
                // The issue date is the current local date when the PDF is made, not a value taken
                // from the rows.
                string kiallitasDatuma = System.DateTime.Now.ToString("yyyy.MM.dd");

                // The page event is attached before Open so that it also applies to the first
                // page.
                writer.PageEvent = new PrescriptionPdfPageEvent();

                document.Open();

                // The font file is loaded from the 32-bit Program Files folder, and CreateFont
                // throws if it is missing. IDENTITY_H encoding lets the text use any glyph the
                // font has, such as accented letters.
                string fontPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86), "Nordebex\\ARIALUNI.TTF");
                iTextSharp.text.pdf.BaseFont baseFont = iTextSharp.text.pdf.BaseFont.CreateFont(fontPath, iTextSharp.text.pdf.BaseFont.IDENTITY_H, iTextSharp.text.pdf.BaseFont.NOT_EMBEDDED);
                iTextSharp.text.Font normalFont = new iTextSharp.text.Font(baseFont, 8, iTextSharp.text.Font.NORMAL);
                iTextSharp.text.Font boldFont = new iTextSharp.text.Font(baseFont, 8, iTextSharp.text.Font.BOLD);
                iTextSharp.text.Font smallFont = new iTextSharp.text.Font(baseFont, 10, iTextSharp.text.Font.NORMAL);
                iTextSharp.text.Font smallBoldFont = new iTextSharp.text.Font(baseFont, 10, iTextSharp.text.Font.BOLD);
                iTextSharp.text.Font mediumBoldFont = new iTextSharp.text.Font(baseFont, 12, iTextSharp.text.Font.BOLD);
                iTextSharp.text.Font largeBoldFont = new iTextSharp.text.Font(baseFont, 14, iTextSharp.text.Font.BOLD);
                iTextSharp.text.Font tinyFont = new iTextSharp.text.Font(baseFont, 6, iTextSharp.text.Font.NORMAL);

                // The loop stops at the first row whose MIRE equals one of the six listed values.
                // The resulting flag changes only the header.
                bool vanKozgyogyo = false;
                foreach (DataRow row in prescriptions.Rows)
                {
                    string mire = row["MIRE"].ToString();
                    if (mire == "001" || mire == "Kgy" || mire == "011" || mire == "EÜem-Kgy" || mire == "012" || mire == "EÜkiem-Kgy")
                    {
                        vanKozgyogyo = true;
                        break;
                    }
                }

                addPrescriptionHeader(document, writer, firstRow, csoportId, kiallitasDatuma, vanKozgyogyo, baseFont, normalFont, boldFont, smallFont, smallBoldFont, mediumBoldFont, largeBoldFont, tinyFont);

                float gridTop = writer.GetVerticalPosition(false);
                int itemCount = 0;

                // itemCount starts at 1, so the first block is numbered 1.
                foreach (DataRow row in prescriptions.Rows)
                {
                    itemCount++;

                    // GetVerticalPosition measures from the bottom edge of the page. At a position
                    // of 140 a new page begins before the item is added. At 150 or more, the item
                    // starts on the current page.
                    if (writer.GetVerticalPosition(false) < 150)
                    {
                        document.NewPage();
                    }

                    addPrescriptionItem(document, writer, row, itemCount, baseFont, normalFont, boldFont, smallFont, smallBoldFont, mc);
                }

                bool compactSignature = false;
                // Space left above the bottom margin. Under 38 points, a new page starts. From 38
                // up to just under 72, compactSignature is set instead, so the signature section
                // keeps to the page with less spacing (at 50 points left, for example).
                float remainingVertical = writer.GetVerticalPosition(false) - document.BottomMargin;

                if (remainingVertical < 38)
                {
                    document.NewPage();
                }
                else if (remainingVertical < 72)
                {
                    compactSignature = true;
                }

                // The signature also comes from the first row, whatever number of rows the group
                // holds.
                addSignatureSection(document, firstRow, smallFont, smallBoldFont, compactSignature);

                document.Close();

                // Closing the document has already finished writing the PDF into ms.
                // MemoryStream.ToArray works even after the stream is closed, so the full content
                // is written out in one step.
                System.IO.File.WriteAllBytes(outputPath, ms.ToArray());
            }
        }
     }
}
