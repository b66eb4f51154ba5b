/*
 * Builds an XML request from a template in the project resources, fills it from queued parameters,
 * posts it through doNAVRequest.getResponse and reads chosen values back out of the reply. Callers
 * set node, tag_prefix, nodename and nodenumber before queuing, because req_param_add copies all
 * four into each entry, while res_param_add copies only node and tag_prefix. Paths are
 * comma-separated tag names matched by descendant search, with an optional prefix on the last
 * name. After request, res_param carries the found values and ResponseText holds the raw reply.
 */
using System;
using System.Xml;
using System.IO;
using System.Resources;
using System.Collections.Generic;
using eeszt.Properties;

namespace eeszt
{
    public class NAVRequest
    {
        /// <summary>
        /// Applied in insertion order by both request and prepareXML, and never cleared here, so a
        /// second call applies the same entries again.
        /// </summary>
        private List<req_resp_params> req_param = new List<req_resp_params>();
        /// <summary>
        /// request replaces each entry with a copy whose Value holds the text found in the
        /// response.
        /// </summary>
        public List<req_resp_params> res_param = new List<req_resp_params>();
        public XmlDocument resp;
        public XmlDocument req;
        public int _timeout;
        public string func;
        public string node;
        public string nodename;
        public int nodenumber;
        public string tag_prefix;
        public string ResponseText;

        /// <summary>
        /// func names the resource template; the field keeps the full string, so debug file names
        /// include any counts.
        /// </summary>
        public NAVRequest(string func, int timeout)
        {
            req = new XmlDocument();
            resp = new XmlDocument();
            _timeout = timeout;
            this.func = func;
            string s;
            // "InvoiceData" plus two two-digit counts: for example, "InvoiceData0302" inserts 3
            // invoiceLine and 2 summaryByVatRate blocks. A name 12 to 14 characters long makes
            // Substring throw.
            if (func.Length>11 && func.Substring(0, 11) == "InvoiceData")
            {
                int invoiceLineCount = Int32.Parse(func.Substring(11, 2));
                int vatSummaryCount = Int32.Parse(func.Substring(13, 2));
                // This reassigns the parameter, not the field.
                func = "InvoiceData";
                s = Resources.ResourceManager.GetString("InvoiceData", Resources.Culture);
                for (int i = 0; i < invoiceLineCount; i++)
                    s = s.Insert(s.IndexOf("<!--invoiceLines-->"), Resources.ResourceManager.GetString("invoiceLine", Resources.Culture));
                for (int i = 0; i < vatSummaryCount; i++)
                    s = s.Insert(s.IndexOf("<!--summaryByVatRate-->"), Resources.ResourceManager.GetString("summaryByVatRate", Resources.Culture));
                // 19 and 23 are the lengths of the two marker comments, which are removed once
                // expansion is done.
                s = s.Remove(s.IndexOf("<!--invoiceLines-->"), 19);
                s = s.Remove(s.IndexOf("<!--summaryByVatRate-->"), 23);
            }
            else s = Resources.ResourceManager.GetString(func, Resources.Culture);
            req.LoadXml(s);
        }
        public void request(string Url)
        {
            try
            {
                int hiba = 0;
                string Key = "";
                try
                {
                    // Each Key becomes "node, prefix:Key", dropping empty parts with their
                    // separators; for example node "header", prefix "common", Key "requestId"
                    // gives "header, common:requestId". hiba counts entries tried, so it is the
                    // one-based index of the failing entry.
                    req_param.ForEach(item =>
                    {
                        hiba++;
                        Key = item.node;
                        if (item.node != "") Key += ", ";
                        Key += item.prefix;
                        if (item.prefix != "") Key += ":";
                        Key += item.Key;
                        setInner(req, Key, item.Value, item.Number, item.nodename, item.nodenumber);
                    });
                }
                catch
                {
                    // Any exception from setInner, such as a null element from a path that is not
                    // there, is replaced by a message naming the path and that index.
                    throw new Exception("--Hiba a megadott tag('" + Key + "') nem található a kérésben:" + hiba.ToString());
                }


                if (vars.detailedLog)
                {
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(req.InnerXml);
                    // The Debug folder is created here, and the response dump further down depends
                    // on it.
                    Directory.CreateDirectory(vars.inifiledir + "\\Nordebex\\NAVErrorLog\\Debug");
                    using (FileStream fs = File.Create(vars.inifiledir + "\\Nordebex\\NAVErrorLog\\Debug\\req_" + func + ".xml"))
                    {
                        fs.Write(data, 0, data.Length);
                        fs.Close();
                    }
                    data = null;
                }

                // For an HTTP error with an XML body, getResponse returns that body as the reply,
                // so getError below is what turns an ERROR funcCode into an exception.
                resp = doNAVRequest.getResponse(Url, req, _timeout);
                ResponseText = resp.OuterXml;
                if (vars.detailedLog)
                {
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(resp.InnerXml);
                    using (FileStream fs = File.Create(vars.inifiledir + "\\Nordebex\\NAVErrorLog\\Debug\\resp_" + func + ".xml"))
                    {
                        fs.Write(data, 0, data.Length);
                        fs.Close();
                    }
                    data = null;
                }

                string errTxt = "";
                // The error check runs before any reads, so res_param is left unfilled when the
                // service reports an error.
                if (getError(ref errTxt)) throw new Exception(errTxt);

                for (int i = 0; i < res_param.Count; i++)
                {
                    Key = res_param[i].node;
                    // No space follows the comma here, unlike the request path; both parsers trim
                    // parts, so the result is the same.
                    if (res_param[i].node != "") Key += ",";
                    Key += res_param[i].prefix; 
                    if (res_param[i].prefix != "") Key += ":";
                    Key += res_param[i].Key;
                    string value = "";
                    // The stored Number picks the match, one-based.
                    if (!getElementValue(resp, Key, res_param[i].Number, ref value))
                    {
                        string error = "--Hiba: A megadott tag ('" + Key + "') nem található webszervíz válaszában.";
                        throw new Exception(error);
                    }
                    // The entry is copied, changed and stored back at the same index.
                    req_resp_params rrp = res_param[i];
                    rrp.Value = value;
                    res_param[i] = rrp;
                }

            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Reads the first funcCode; if it is "ERROR", it joins the first three message elements
        /// with CRLF after a "--" prefix. For example, messages "A" and "B" give "--A\r\nB",
        /// because missing messages add no line break. Otherwise it returns false and leaves
        /// errorString untouched.
        /// </summary>
        public bool getError(ref string errorString)
        {
            string s = "";
            getElementValue(resp, "funcCode", 1, ref s);
            if (s == "ERROR")
            {
                string s1 = "";
                string s2 = "";
                string s3 = "";
                getElementValue(resp, "message", 1, ref s1);
                getElementValue(resp, "message", 2, ref s2);
                getElementValue(resp, "message", 3, ref s3);
                if (s2 != "") s2 = "\r\n" + s2;
                if (s3 != "") s3 = "\r\n" + s3;
                errorString = "--" + s1 + s2 + s3;
                return true;
            }
            else return false;
        }

        /// <summary>
        /// inner "" removes the target element, and " " sets its content to empty. number 0 sets
        /// every match, and any other value picks the one-based match. nodename and nodenumber
        /// first narrow the search to that match of nodename.
        /// </summary>
        public void setInner(XmlDocument xe, string tagname, string inner, int number, string nodename, int nodenumber)
        {
            bool empty = false;
            if (inner == "") empty = true;
            if (inner == " ") inner = "";
            string s = tagname;
            List<string> pathParts = new List<string>();
            while (s.Contains(","))
            {
                // Parts before each comma are trimmed; the last part is trimmed only when a comma
                // came before it.
                pathParts.Add(s.Substring(0, s.IndexOf(",")).Trim());
                s = s.Substring(s.IndexOf(",") + 1, s.Length - s.IndexOf(",") - 1).Trim();
            }
            pathParts.Add(s);

            XmlElement xel = xe.DocumentElement;
            XmlNodeList xnl;
            if (nodename != "" && nodename != null)
            {
                xnl = xel.GetElementsByTagName(nodename);
                // nodenumber is one-based, here and in the path walk below.
                xel = (XmlElement)xnl.Item(nodenumber - 1);
            }

            for (int i = 0; i < pathParts.Count - 1; i++)
            {
                xnl = xel.GetElementsByTagName(pathParts[i]);
                int num = 0;
                // Middle parts take their first match, except a part equal to nodename, which
                // takes the nodenumber-th.
                if (pathParts[i] == nodename) num = nodenumber - 1;
                // Item returns null when out of range, and the next GetElementsByTagName call then
                // throws a NullReferenceException.
                xel = (XmlElement)xnl.Item(num);
            }
            xnl = xel.GetElementsByTagName(pathParts[pathParts.Count - 1]);
            if (xnl.Count != 0) xel = (XmlElement)xnl.Item(0);
            else
            {
                // A missing target with an empty value means there is nothing to remove.
                if (empty) return;
                string name = pathParts[pathParts.Count - 1];
                string nameSpace = "";
                // "prefix:name" is split so the new element gets that prefix and the namespace URI
                // of its parent.
                if (name.Contains(":"))
                {
                    nameSpace = name.Substring(0, name.IndexOf(":")).Trim();
                    name = name.Substring(name.IndexOf(":") + 1, name.Length - name.IndexOf(":") - 1).Trim();
                }
                XmlElement newElement = xe.CreateElement(nameSpace, name, xel.NamespaceURI);
                newElement.Prefix = nameSpace;
                xel.AppendChild(newElement);
                // xnl is re-queried so the number handling below sees the new element.
                xnl = xel.GetElementsByTagName(newElement.Name);
                xel = (XmlElement)xnl.Item(0);
            }
            if (empty)
            {
                // Only the first match is removed, even when several exist.
                xel.ParentNode.RemoveChild(xel);
            }
            else
            {
                if (xnl.Count == 0) return;
                if (number == 0)
                {
                    for (int i = 0; i < xnl.Count; i++)
                    {
                        XmlElement element = (XmlElement)xnl.Item(i);
                        // InnerXml parses inner as markup, so a value such as "a & b" throws
                        // unless the caller escapes it.
                        element.InnerXml = inner;
                    }
                }
                else
                {
                    // A number greater than the match count yields null here, so the assignment
                    // throws.
                    XmlElement element = (XmlElement)xnl.Item(number - 1);
                    element.InnerXml = inner;
                }
            }
        }

        /// <summary>
        /// Unlike setInner, every middle part takes its first match and nodename plays no part. Any
        /// exception, including a bad number, turns into false.
        /// </summary>
        private bool getElementValue(XmlDocument xe, string tagname, int number, ref string value)
        {
            try
            {
                string s = tagname;
                List<string> pathParts = new List<string>();
                while (s.Contains(","))
                {
                    pathParts.Add(s.Substring(0, s.IndexOf(",")).Trim());
                    s = s.Substring(s.IndexOf(",") + 1, s.Length - s.IndexOf(",") - 1).Trim();
                }
                pathParts.Add(s);

                XmlElement xel = xe.DocumentElement;
                for (int i = 0; i < pathParts.Count - 1; i++)
                {
                    XmlNodeList xnlc = xel.GetElementsByTagName(pathParts[i]);
                    xel = (XmlElement)xnlc.Item(0);
                }
                XmlNodeList xnl = xel.GetElementsByTagName(pathParts[pathParts.Count - 1]);
                if (xnl.Count != 0) xel = (XmlElement)xnl.Item(0);
                else
                {
                    return false;
                }
                if (xnl.Count == 0) return false;
                XmlElement element = (XmlElement)xnl.Item(number - 1);
                // InnerXml returns child markup and escapes as written; for example, an ampersand
                // comes back as "&amp;".
                value = element.InnerXml;
                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Snapshots the current node, tag_prefix, nodename and nodenumber, so changing those
        /// fields later does not alter entries already queued.
        /// </summary>
        public void req_param_add(string Key, string Value, int Number)
        {
            req_resp_params p = new req_resp_params();
            p.Key = Key;
            p.node = node;
            p.prefix = tag_prefix;
            p.Value = Value;
            p.Number = Number;
            p.nodename = nodename;
            p.nodenumber = nodenumber;
            req_param.Add(p);
        }
        /// <summary>
        /// nodename and nodenumber are not copied; getElementValue ignores them.
        /// </summary>
        public void res_param_add(string Key, int Number)
        {
            req_resp_params p = new req_resp_params();
            p.Key = Key;
            p.node = node;
            p.prefix = tag_prefix;
            p.Number = Number;
            p.Value = "";
            res_param.Add(p);
        }

        /// <summary>
        /// Runs the same fill loop as request without sending anything.
        /// </summary>
        public void prepareXML()
        {
            try
            {
                int hiba = 0;
                string Key = "";
                try
                {
                    req_param.ForEach(item =>
                    {
                        hiba++;
                        Key = item.node;
                        if (item.node != "") Key += ", ";
                        Key += item.prefix;
                        if (item.prefix != "") Key += ":";
                        Key += item.Key;
                        setInner(req, Key, item.Value, item.Number, item.nodename, item.nodenumber);
                    });
                }
                catch
                {
                    // This message lacks the "--" prefix that request puts on its version.
                    throw new Exception("Hiba a megadott tag('" + Key + "') nem található a kérésben:" + hiba.ToString());
                }

                if (vars.detailedLog)
                {
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(req.OuterXml);
                    // This writes straight into the NAVErrorLog folder, which is not created here.
                    using (FileStream fs = File.Create(vars.inifiledir + "\\Nordebex\\NAVErrorLog\\_invoicedata.xml"))
                    {
                        fs.Write(data, 0, data.Length);
                        fs.Close();
                    }
                    data = null;
                }

            }
            catch
            {
                throw;
            }
        }
    }

}
