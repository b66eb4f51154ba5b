/*
 * Represents one web-service call built from an XML template. The constructor loads the template
 * named by the function from resources and fills its WS-Security header with a timestamp and the
 * SAML text. Callers then queue input values with req_param_add, logging_add or usr_params_add,
 * and output tags with res_param_add; the node, tag_prefix, nodename and nodenumber fields are
 * captured into each parameter when it is queued. request() writes the inputs into the template
 * through setInner, sends it through doRequest.getResponse, checks the reply for error and warning
 * blocks, and reads each output back into res_param, reporting failure through its boolean result
 * and errorMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Net.Sockets;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;


namespace eeszt
{
    public class eesztRequest
    {
        public enum reqFieldProp { fieldRequired = 1 }
        string func;
        string uri;
        public XmlDocument resp;
        /// <summary>
        /// Starts as the filled template; after a multipart reply, doRequest.ParseMultipartResponse
        /// points it at the reply's XML part.
        /// </summary>
        public XmlDocument req;
        /// <summary>
        /// getError assigns this field, and later failures in request() append to it.
        /// </summary>
        public string errorMessage;
        public string errorCode;
        public int _timeout;
        /// <summary>
        /// Set when the reply has WARN severity; afterwards it only adds a line break before any
        /// error text that is appended to errorMessage.
        /// </summary>
        public bool warning;
        /// <summary>
        /// Copied into each queued input: when setInner walks a path and meets a segment equal to
        /// this name, it takes the nodenumber-th match (zero-based) instead of the first.
        /// </summary>
        public string nodename;
        public int nodenumber;
        public X509Certificate2 privateCert;
        /// <summary>
        /// "0_0" when no thread number is given, otherwise "1_" followed by the number.
        /// </summary>
        public string threadId;
        /// <summary>
        /// node and tag_prefix are copied into every parameter queued after they are set, so they
        /// must be assigned before the matching add calls.
        /// </summary>
        public string node;
        public string tag_prefix;
        public bool commdebug;
        /// <summary>
        /// kapcs, esetkapcs and tablename are passed to errorLog.commdebug when detailed logging is
        /// on.
        /// </summary>
        public string kapcs;
        public string esetkapcs;
        public string tablename;
        public string tip;
        public string tipname;

        /// <summary>
        /// Byte arrays keyed by Content-ID, filled by doRequest.ParseMultipartResponse from
        /// multipart replies.
        /// </summary>
        public Dictionary<string, byte[]> Attachments { get; set; }

        /// <summary>
        /// Inputs are kept in the order they were queued and written into req only when request()
        /// runs.
        /// </summary>
        List<req_resp_params> req_param = new List<req_resp_params>();
        public List<req_resp_params> res_param = new List<req_resp_params>();

        

        /// <summary>
        /// The resource named by func is loaded as the request template, so it must be well-formed
        /// XML containing a soapenv:Header element for the security header step below.
        /// </summary>
        public eesztRequest(string _func, string _uri, string saml, int timeout, X509Certificate2 _privateCert, int threadNumber = -1)
        {
            func = _func;
            uri = _uri;
            resp = new XmlDocument();
            req = new XmlDocument();
            this.Attachments = new Dictionary<string, byte[]>();
            
            node = "";
            tag_prefix = "";
            this._timeout = timeout;
            warning = false;
            nodename = "";
            nodenumber = 0;
            this.privateCert = _privateCert;
            errorCode = "";

            if (threadNumber == -1)
                threadId = "0_0";
            else
                threadId = "1_" + threadNumber.ToString();

            string reqParam = null;

            // For names longer than the 24-character REC_multiAddPrescription prefix, the suffix
            // is parsed as an integer, so a non-numeric suffix throws FormatException; func is
            // then reset to the base name used for the action lookup.
            if (func.Length > 24 && func.Substring(0, 24) == "REC_multiAddPrescription")
            {
                int recepnum = Int32.Parse(func.Substring(24, func.Length - 24));
                func = "REC_multiAddPrescription";
                reqParam = eeszt.Properties.Resources.ResourceManager.GetString("REC_multiAddPrescription", eeszt.Properties.Resources.Culture);

                // Inserts the recept template right before the <!--rec--> marker; the marker stays
                // behind the inserted text.
                for (int i = 0; i < 1; i++)
                    reqParam = reqParam.Insert(reqParam.IndexOf("<!--rec-->"), eeszt.Properties.Resources.ResourceManager.GetString("recept", eeszt.Properties.Resources.Culture));

                // Removes the ten-character <!--rec--> marker itself.
                reqParam = reqParam.Remove(reqParam.IndexOf("<!--rec-->"), 10);
            }
            else reqParam = eeszt.Properties.Resources.ResourceManager.GetString(func, eeszt.Properties.Resources.Culture);

            kapcs = "0";
            esetkapcs = "0";
            tablename = "";

            req.LoadXml(reqParam);

            DateTime datetimeNowUTC = DateTime.UtcNow;
            string zuluNow = datetimeNowUTC.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            // Expires is 9000 seconds (2.5 hours) after Created, and both are UTC with
            // milliseconds and a Z suffix.
            string futuretime = datetimeNowUTC.AddSeconds(9000).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            string timestampid = datetimeNowUTC.AddSeconds(9000.0 * 13.7).ToString("MmsfdhsMsyMmHHsmhsMsMm");

            string wsse = eeszt.Properties.Resources.wsse;

            // Plain string replacements on the wsse resource: each one relies on the exact empty
            // tags in that text, and the SAML text is placed directly after the closing Timestamp
            // tag.
            wsse = wsse.Replace("<wsu:Timestamp>", "<wsu:Timestamp wsu:Id=\"" + timestampid + "\">");
            wsse = wsse.Replace("<wsu:Created></wsu:Created>", "<wsu:Created>" + zuluNow + "</wsu:Created>");
            wsse = wsse.Replace("<wsu:Expires></wsu:Expires>", "<wsu:Expires>" + futuretime + "</wsu:Expires>");
            wsse = wsse.Replace("</wsu:Timestamp>", "</wsu:Timestamp>" + saml);
            // Number 1 makes setInner replace the inner XML of the first soapenv:Header with the
            // filled security header.
            setInner(req, "soapenv:Header", wsse, 1, "", 0);

            commdebug = false;
        }

        /// <summary>
        /// Returns true only if every queued input is written, the call succeeds, no ERROR severity
        /// or lowercase error node is found, and every queued output tag exists. hiba counts the
        /// inputs tried, so a failure reports the one-based index of the input that threw, for
        /// example "req.param:3" for the third.
        /// </summary>
        public bool request()
        {
            int hiba = 0;
            try
            {
                
                req_param.ForEach(item =>
                {
                    hiba++;

                    // Builds "node, prefix:Key": node "a:body", prefix "v1" and key "id" give
                    // "a:body, v1:id", and an empty part drops its separator.
                    string full = item.node;
                    if (item.node != "") full = full + ", ";
                    full = full + item.prefix;
                    if (item.prefix != "") full = full + ":";
                    full = full + item.Key;

                    setInner(req, full, item.Value, item.Number, item.nodename, item.nodenumber);
                });
            }
            catch 
            {
                errorMessage = "req.param:" + (hiba).ToString();
                return false;
            }

            try
            {
                // Exceptions from detailed logging are swallowed so they cannot stop the call.
                if (vars.detailedLog)
                    try
                    {
                        errorLog.commdebug(kapcs, esetkapcs, tablename, func + "req", req.InnerXml);
                    }
                    catch (Exception)
                    {
                    }

                // RAW hiba debug: ha BCP vagy GYSE skeleton kérés, mindig mentjük a kérés-üzenetet fájlba.
                if (func != null && (func.Contains("SpBcp") || func == "GYSE_prescriptionDeleteSP"))
                {
                    try
                    {
                        string _bcp_dir = vars.inifiledir + @"\Nordebex\eesztErrorLog\Debug\";
                        System.IO.Directory.CreateDirectory(_bcp_dir);
                        string _bcp_reqfile = (func.Contains("SpBcp")) ? "SpBcp_req.xml" : "GyseSp_req.xml";
                        System.IO.File.WriteAllText(_bcp_dir + _bcp_reqfile, req.OuterXml, System.Text.Encoding.UTF8);
                    }
                    catch { }
                }

                // Network, HTTP and parse failures land in the catch below and return false; HTTP
                // error bodies that are XML come back as resp instead, so getError can read their
                // faults.
                resp = doRequest.getResponse(this, uri, privateCert, req, func, _timeout);

                if (vars.detailedLog)
                    try
                    {
                        errorLog.commdebug(kapcs, esetkapcs, tablename, func + "resp", resp.InnerXml);
                    }
                    catch (Exception)
                    {
                    }

                // RAW hiba debug: BCP és GYSE skeleton válaszok fájlba mentése
                if (func != null && (func.Contains("SpBcp") || func == "GYSE_prescriptionDeleteSP"))
                {
                    if (resp != null)
                    {
                        try
                        {
                            string _bcp_dir = vars.inifiledir + @"\Nordebex\eesztErrorLog\Debug\";
                            System.IO.Directory.CreateDirectory(_bcp_dir);
                            string _bcp_respfile = (func.Contains("SpBcp")) ? "SpBcp_resp.xml" : "GyseSp_resp.xml";
                            System.IO.File.WriteAllText(_bcp_dir + _bcp_respfile, resp.OuterXml, System.Text.Encoding.UTF8);
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // MySqlHelper.EscapeString escapes quote characters and backslashes in the message
                // text.
                errorMessage = MySqlHelper.EscapeString( ex.Message) + "eesztRequest.Request, doRequest.getResponse";
                return false;
            }

            // Checked before outputs are read, so an error reply fails without the missing-tag
            // message.
            if (getError()) return false;
            try
            {
                for (int i = 0; i < res_param.Count; i++)
                {
                    // Same path form as the inputs but without a space after the comma; the path
                    // walker trims each segment, so both forms work.
                    string path = res_param[i].node;
                    if (res_param[i].node != "") path = path + ",";
                    path = path + res_param[i].prefix;
                    if (res_param[i].prefix != "") path = path + ":";
                    path = path + res_param[i].Key;
                    string _url = res_param[i].url;
                    string value = "";
                    // The first missing tag stops the loop. Values found before it are already
                    // stored in res_param. The stored Number picks the match, one-based.
                    if (!getElementValue(resp, path, res_param[i].Number, ref value, _url))
                    {
                        if (warning) errorMessage += "\r\n";
                        errorMessage += "Hiba: A megadott tag nem található webszervíz válaszában.";
                        // BCP / Skeleton funkcióknál a raw válasz eleje is a hibaüzenetbe kerül.
                        if (func != null && (func.Contains("SpBcp") || func == "GYSE_prescriptionDeleteSP") && resp != null)
                        {
                            // Only the first 800 characters of the reply are put into the message,
                            // which keeps it bounded.
                            string _raw = resp.OuterXml;
                            if (_raw.Length > 800) _raw = _raw.Substring(0, 800);
                            errorMessage = errorMessage + " [hiányzó tag=" + path + "] válaszrészlet: " + _raw;
                        }
                        return false;
                    }
                    // req_resp_params is a value type (default(...) followed by field writes), so
                    // the copy read from the list is edited and written back; assigning
                    // res_param[i].Value directly would not compile.
                    req_resp_params param = res_param[i];
                    param.Value = value;
                    res_param[i] = param;
                }
            }
            catch (Exception ex)
            {
                if (warning) errorMessage += "\r\n";
                errorMessage = errorMessage + "Nem sikerült feldolgozni a kapott üzenetet  -" + MySqlHelper.EscapeString( ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Walks a comma-separated path from the document element, taking the first descendant with
        /// each tag name, or the nodenumber-th where the segment equals nodename. A missing last
        /// segment is created under the element reached. An empty inner means delete, and a single
        /// space writes an empty value. number 0 writes to every match; otherwise number is
        /// one-based.
        /// </summary>
        public void setInner(XmlDocument xe, string tagname, string inner, int number, string nodename, int nodenumber)
        {
            bool delete = false;
            if (inner == "") delete = true;
            if (inner == " ") inner = "";
            string remainingPath = tagname;
            
            List<string> pathParts = new List<string>();
            while (remainingPath.Contains(","))
            {
                pathParts.Add((remainingPath.Substring(0, remainingPath.IndexOf(","))).Trim());
                remainingPath = remainingPath.Substring(remainingPath.IndexOf(",") + 1, remainingPath.Length - remainingPath.IndexOf(",") - 1).Trim();
            }
            pathParts.Add(remainingPath);

            // SelectNodes(".") on the document element returns that element alone, the starting
            // point of the walk.
            XmlNodeList xlist = xe.DocumentElement.SelectNodes(".");
            XmlElement xn = (XmlElement)xlist.Item(0);
            for (int i = 0; i < pathParts.Count - 1; i++)
            {
                
                // GetElementsByTagName searches all descendants by qualified name, so a segment
                // need not be a direct child; a segment with no match leaves xn null and the next
                // step throws, which request() reports as a req.param failure.
                xlist = xn.GetElementsByTagName(pathParts[i]);
                int j = 0;
                if (pathParts[i] == nodename) j = nodenumber;
                xn = (XmlElement)xlist.Item(j);
                
            }
            
            xlist = xn.GetElementsByTagName(pathParts[pathParts.Count - 1]);

            if (xlist.Count != 0)
                xn = (XmlElement)xlist.Item(0);
            else
            {
                if (delete) return;
                string elementName = pathParts[pathParts.Count - 1];
                string prefix = "";
                if (elementName.Contains(":"))
                {
                    prefix = (elementName.Substring(0, elementName.IndexOf(":"))).Trim();
                    elementName = elementName.Substring(elementName.IndexOf(":") + 1, elementName.Length - elementName.IndexOf(":") - 1).Trim();
                }
                // The new element takes the parent's namespace URI but the prefix written in the
                // path, so a segment "v1:id" becomes a v1:id element in the parent's namespace.
                XmlElement newElement = xe.CreateElement(prefix, elementName, xn.NamespaceURI);
                newElement.Prefix = prefix;
                xn.AppendChild(newElement);
                // Relists by the new element's name so that xlist and the number below include the
                // element just created.
                xlist = xn.GetElementsByTagName(newElement.Name);
                xn = (XmlElement)xlist.Item(0);
            }

            // Deletion removes only the first match, even when several exist.
            if (delete) { xn.ParentNode.RemoveChild(xn); return; }
            
            if (xlist.Count == 0) return;
            if (number == 0)
            {

                for (int i = 0; i < xlist.Count; i++)
                {
                    XmlElement element = (XmlElement)xlist.Item(i);
                    element.InnerXml = inner;
                }
            }
            else
            {
                // A number above the match count makes Item return null, and the assignment then
                // throws.
                XmlElement element = (XmlElement)xlist.Item(number - 1);
                element.InnerXml = inner;
            }
            
        }

        /// <summary>
        /// Captures node, tag_prefix, nodename and nodenumber as they are at this moment; changing
        /// those fields later does not affect inputs already queued.
        /// </summary>
        public void req_param_add(string Key, string Value, int Number = 1)
        {
            req_resp_params param = default(req_resp_params);
            param.Key = Key;
            param.node = node;
            param.prefix = tag_prefix;
            param.Value = Value;
            param.Number = Number;
            param.nodename = nodename;
            param.nodenumber = nodenumber;
            req_param.Add(param);
        }

        public void usr_params_add()
        {
            // The empty value is treated by setInner as a delete, so this queues removal of the
            // userId element.
            req_param_add("userId", "", 1);              
        }

        /// <summary>
        /// _url, when given, is a namespace URI that getElementValue uses to look up the last path
        /// segment.
        /// </summary>
        public void res_param_add(string Key, int Number = 1, string _url = "")
        {
            req_resp_params param = default(req_resp_params);
            param.Key = Key;
            param.node = node;
            param.prefix = tag_prefix;
            param.Number = Number;
            param.Value = "";
            param.url = _url;
            res_param.Add(param);
        }

        /// <summary>
        /// Number 0 writes each value into every matching element; submittedAt is UTC time to the
        /// second with a Z suffix, and an empty namespace prefix defaults to v12.
        /// </summary>
        public void logging_add(string loggingNS)
        {
            if (loggingNS == "") loggingNS = "v12";
            req_param_add(loggingNS + ":logging, " + loggingNS + ":callerTransactionId", "1", 0);
            req_param_add(loggingNS + ":logging, " + loggingNS + ":submittedAt", DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"), 0);
            req_param_add(loggingNS + ":logging, " + loggingNS + ":callerSessionID", "1", 0);
        }

        /// <summary>
        /// Both checks always run, so the second one can overwrite the message set by the first.
        /// </summary>
        bool getError()
        {
            bool error = false;
            if (_getError("errorMessages")) error = true;
            if (_getError("faultMessage")) error = true;
            return error;
        }

        /// <summary>
        /// Finds the first errorNode element and reads its message, severity and code. ERROR
        /// returns true, WARN sets warning and returns false, and any other severity falls through
        /// to a lookup of the lowercased tag name, whose inner XML is appended and counted as an
        /// error.
        /// </summary>
        bool _getError(string errorNode)
        {

            XmlNodeList xlist, messageNodes, severityNodes, codeNodes;
            XmlElement errorElement;
            string message = "";
            string severity = "";
            string ecode = "";

            xlist = resp.GetElementsByTagName(errorNode);
            // The one-argument form matches the qualified name, so prefixed elements are found
            // only by these namespace lookups, tried in the order listed.
            if (xlist.Count == 0) xlist = resp.GetElementsByTagName(errorNode, "http://eeszt.gov.hu/ns/common/ws/errorTypes/v1");
            if (xlist.Count == 0) xlist = resp.GetElementsByTagName(errorNode, "http://eeszt.gov.hu/ns/common/ws/messageTypes/v1");
            if (xlist.Count == 0) xlist = resp.GetElementsByTagName(errorNode, "http://eeszt.gov.hu/ns/common/ws/errorTypes/v2");
            if (xlist.Count == 0) xlist = resp.GetElementsByTagName(errorNode, "http://eeszt.gov.hu/ns/common/ws/messageTypes/v2");
            if (xlist.Count == 0) xlist = resp.GetElementsByTagName(errorNode, "http://eeszt.gov.hu/ns/common/ws/errorTypes/v3");
            if (xlist.Count == 0) xlist = resp.GetElementsByTagName(errorNode, "http://eeszt.gov.hu/ns/common/ws/messageTypes/v3");            
            if (xlist.Count != 0)
            {
                errorElement = (XmlElement)xlist.Item(0);
                messageNodes = errorElement.GetElementsByTagName("message");
                if (messageNodes.Count == 0) messageNodes = errorElement.GetElementsByTagName("message", "http://eeszt.gov.hu/ns/common/ws/messageTypes/v1");
                if (messageNodes.Count == 0) messageNodes = errorElement.GetElementsByTagName("message", "http://eeszt.gov.hu/ns/common/ws/errorTypes/v1");
                if (messageNodes.Count == 0) messageNodes = errorElement.GetElementsByTagName("message", "http://eeszt.gov.hu/ns/common/ws/messageTypes/v2");
                if (messageNodes.Count == 0) messageNodes = errorElement.GetElementsByTagName("message", "http://eeszt.gov.hu/ns/common/ws/errorTypes/v2");
                if (messageNodes.Count == 0) messageNodes = errorElement.GetElementsByTagName("message", "http://eeszt.gov.hu/ns/common/ws/messageTypes/v3");
                if (messageNodes.Count == 0) messageNodes = errorElement.GetElementsByTagName("message", "http://eeszt.gov.hu/ns/common/ws/errorTypes/v3");
                severityNodes = errorElement.GetElementsByTagName("severity");
                if (severityNodes.Count == 0) severityNodes = errorElement.GetElementsByTagName("severity", "http://eeszt.gov.hu/ns/common/ws/messageTypes/v1");
                if (severityNodes.Count == 0) severityNodes = errorElement.GetElementsByTagName("severity", "http://eeszt.gov.hu/ns/common/ws/errorTypes/v1");
                if (severityNodes.Count == 0) severityNodes = errorElement.GetElementsByTagName("severity", "http://eeszt.gov.hu/ns/common/ws/messageTypes/v2");
                if (severityNodes.Count == 0) severityNodes = errorElement.GetElementsByTagName("severity", "http://eeszt.gov.hu/ns/common/ws/errorTypes/v2");
                if (severityNodes.Count == 0) severityNodes = errorElement.GetElementsByTagName("severity", "http://eeszt.gov.hu/ns/common/ws/messageTypes/v3");
                if (severityNodes.Count == 0) severityNodes = errorElement.GetElementsByTagName("severity", "http://eeszt.gov.hu/ns/common/ws/errorTypes/v3");
                codeNodes = errorElement.GetElementsByTagName("code");
                if (codeNodes.Count == 0) codeNodes = errorElement.GetElementsByTagName("code", "http://eeszt.gov.hu/ns/common/ws/errorTypes/v1");
                if (codeNodes.Count == 0) codeNodes = errorElement.GetElementsByTagName("code", "http://eeszt.gov.hu/ns/common/ws/messageTypes/v1");
                if (codeNodes.Count == 0) codeNodes = errorElement.GetElementsByTagName("code", "http://eeszt.gov.hu/ns/common/ws/errorTypes/v2");
                if (codeNodes.Count == 0) codeNodes = errorElement.GetElementsByTagName("code", "http://eeszt.gov.hu/ns/common/ws/messageTypes/v2");
                if (codeNodes.Count == 0) codeNodes = errorElement.GetElementsByTagName("code", "http://eeszt.gov.hu/ns/common/ws/errorTypes/v3");
                if (codeNodes.Count == 0) codeNodes = errorElement.GetElementsByTagName("code", "http://eeszt.gov.hu/ns/common/ws/messageTypes/v3");                
                if (messageNodes.Count != 0) message = messageNodes.Item(0).InnerText;
                if (severityNodes.Count != 0) severity = severityNodes.Item(0).InnerText;
                if (codeNodes.Count != 0) ecode = codeNodes.Item(0).InnerText;
                // Severity is compared exactly and case-sensitively.
                if (severity == "ERROR")
                {
                    errorMessage = "--A lekérdezés hibaleírást adott vissza: " + message + " code:" + ecode;
                    errorMessage = MySqlHelper.EscapeString( errorMessage);
                    return true;
                }
                else if (severity == "WARN")
                { // figyelmeztetés hibaüzenet kiírása
                    errorMessage = "Figyelmeztetés: " + message + " code:" + ecode;
                    errorMessage = MySqlHelper.EscapeString(errorMessage);
                    warning = true;
                    return false; 
                }
            }
            
            // The lowercased name, such as "faultmessage" for "faultMessage", is searched without
            // a namespace; finding it counts as an error whatever severity was read above.
            XmlNodeList lowercaseNodes = resp.GetElementsByTagName(errorNode.ToLower());
            if (lowercaseNodes.Count != 0)
            {
                XmlElement lowercaseElement = (XmlElement)lowercaseNodes.Item(0);
                errorMessage = errorMessage + lowercaseElement.InnerXml;
                return true;
            }

            return false;
        }


        /// <summary>
        /// Walks the path like setInner but always takes the first match for inner segments. url
        /// selects a namespace lookup for the last segment, and number picks the match, one-based.
        /// The value is InnerXml, so child markup is kept. Any exception, including a missing inner
        /// segment or a number beyond the match count, yields false.
        /// </summary>
        bool getElementValue(XmlDocument xe, string tagname, int number, ref string value, string url)
        {
            try
            {
            string remainingPath = tagname;
                        
            List<string> pathParts = new List<string>();
            while (remainingPath.Contains(","))
            {
                pathParts.Add((remainingPath.Substring(0, remainingPath.IndexOf(","))).Trim());
                remainingPath = (remainingPath.Substring(remainingPath.IndexOf(",") + 1, remainingPath.Length - remainingPath.IndexOf(",") - 1).Trim());
            }
            pathParts.Add(remainingPath);

            XmlNodeList xlist = xe.DocumentElement.SelectNodes(".");
            XmlElement xn = (XmlElement)xlist.Item(0);
            for (int i = 0; i < pathParts.Count - 1; i++)
            {
                
                xlist = xn.GetElementsByTagName(pathParts[i]);                
                xn = (XmlElement)xlist.Item(0);
                
            }

            if (url == "") xlist = xn.GetElementsByTagName(pathParts[pathParts.Count - 1]);
            else xlist = xn.GetElementsByTagName(pathParts[pathParts.Count - 1], url);


            if (xlist.Count != 0)
                xn = (XmlElement)xlist.Item(0);
            else
            {
                return false;
            }

            if (xlist.Count == 0) return false;

            XmlElement element = (XmlElement)xlist.Item(number - 1);
            value = element.InnerXml;
            return true;
            }
            catch 
            {
                return (false);
            }
        }
        /// <summary>
        /// Removes the first element matched by the path from req at once, rather than queuing the
        /// change; a missing segment leaves a null element and the method throws.
        /// </summary>
        public void deleteNode(string node)
        {
        string remainingPath = node;
            
        List<string> pathParts = new List<string>();
        while (remainingPath.Contains(","))
        {
            pathParts.Add((remainingPath.Substring(0, remainingPath.IndexOf(","))).Trim());
            remainingPath = (remainingPath.Substring(remainingPath.IndexOf(",") + 1, remainingPath.Length - remainingPath.IndexOf(",") - 1).Trim());
        }
        pathParts.Add(remainingPath);

        XmlNodeList xlist = req.DocumentElement.SelectNodes(".");
        XmlElement xn = (XmlElement)xlist.Item(0);
        for (int i = 0; i < pathParts.Count - 1; i++)
        {
            
            xlist = xn.GetElementsByTagName(pathParts[i]);
                
            xn = (XmlElement)xlist.Item(0);
            
        }

        xlist = xn.GetElementsByTagName(pathParts[pathParts.Count - 1]);

        xn = (XmlElement)xlist.Item(0);
        xn.ParentNode.RemoveChild(xn);
        }
    }
}
