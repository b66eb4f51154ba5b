/*
 * Sends a SOAP request over HTTPS with a client certificate and turns the reply into an
 * XmlDocument. getResponse stores the timeout in a thread-static field and builds an
 * HttpWebRequest whose headers depend on the function name. It posts the document as UTF-8 XML and
 * then branches on the reply's content type: ParseMultipartResponse handles multipart/related
 * bodies, filling the caller's eesztRequest attachments and request document, while any other body
 * is parsed as plain XML. An HTTP error that carries a body is written to a debug file and, if
 * that body is XML, returned as the result instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Net.Sockets;
using System.Data;
using System.Linq;


namespace eeszt
{
    
    public class doRequest
    {
        /// <summary>
        /// Written by getResponse and read by GetHttpWebRequest on the same thread, so concurrent
        /// calls on different threads each keep their own timeout; a thread that never set it reads
        /// 0.
        /// </summary>
        [ThreadStatic] static int _timeout; 
        /// <summary>
        /// Overload for callers that do not need the raw reply text; it discards the out value.
        /// </summary>
        public static XmlDocument getResponse(eesztRequest req, string stsUri, X509Certificate2 sslAuthCert, XmlDocument soapRequest, string func, int timeout)
        {
            string rawTemp;
            return doRequest.getResponse(req, stsUri, sslAuthCert, soapRequest, func, timeout, out rawTemp);
        }

        /// <summary>
        /// rawResponse receives the body text on the plain-XML path and the HTTP-error path; for
        /// multipart replies it stays empty.
        /// </summary>
        public static XmlDocument getResponse(eesztRequest req, string stsUri, X509Certificate2 sslAuthCert, XmlDocument soapRequest, string func, int timeout, out string rawResponse)
        {
            rawResponse = "";
            try
            {
                // Must be set before GetHttpWebRequest runs, because that method copies it into
                // request.Timeout, which HttpWebRequest reads as milliseconds.
                _timeout = timeout;
                
                HttpWebRequest request = GetHttpWebRequest(stsUri, sslAuthCert, func);
                
                WebResponse response = WriteToHttpStream(request, soapRequest);

                
                // The multipart check comes first because a MIME body with several parts cannot be
                // loaded as a single XML document.
                if (response.ContentType.StartsWith("multipart/related"))
                {
                    return ParseMultipartResponse(response, req);
                }
                else
                {

                    return ThrowIfSoapFault(response, out rawResponse);
                }

            }
            catch (WebException ex)
            {
                // The exception message is kept as the error text when the server sent no response
                // object at all.
                string errorBody = ex.Message;
                if (ex.Response != null)
                {
                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        errorBody = reader.ReadToEnd();
                        rawResponse = errorBody;
                        try
                        {
                            // Chooses the dump file by function: the prescription-delete skeleton
                            // call and any SpBcp call each have their own file name, and every
                            // other function shares a generic one.
                            string dumpFileName = (func != null && func == "GYSE_prescriptionDeleteSP") ? "GyseSp_raw_resp.txt"
                                      : (func != null && func.Contains("SpBcp")) ? "SpBcp_raw_resp.txt"
                                      : "HttpEx_raw_resp.txt";
                            // The status is written as its numeric code, such as 500, next to the
                            // URI; any exception raised while logging is swallowed so the original
                            // error handling continues.
                            errorLog.writeDebugFile(dumpFileName, "URI=" + stsUri + "\r\nSTATUS=" + ((int)((HttpWebResponse)ex.Response).StatusCode).ToString() + "\r\n" + errorBody);
                        }
                        catch
                        {
                        }
                        // An XML error body, such as a SOAP fault, is returned as a normal
                        // document so the caller's error parsing can read it; a non-XML body
                        // becomes an exception carrying the parser's message.
                        try
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(errorBody);
                            return doc;
                        }
                        catch (Exception e)
                        {
                            throw new Exception(e.Message, e);
                        }
                    }
                }
                else
                    throw ex;
            }
        }

        /// <summary>
        /// Builds a POST request whose content type, SOAPAction and Accept headers are chosen by
        /// func, which is also used as the key into Helper.soapActions for the action value.
        /// </summary>
        static HttpWebRequest GetHttpWebRequest(string stsUri, X509Certificate2 sslAuthCert, string func)
        {   

            // ServicePointManager is process-wide, so this forces TLS 1.2 for later requests in
            // the process as well, not just this one.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(stsUri);
            // Clearing the headers first leaves only the ones added below.
            request.Headers.Clear();
            
            // SP_SSO_ functions use the SOAP 1.2 style, with the action carried as a parameter of
            // the Content-Type rather than in a SOAPAction header.
            if (func.StartsWith("SP_SSO_"))
            {
                request.ContentType = "application/soap+xml;charset=utf-8;action=\"" + Helper.soapActions[func] + "\"";
            }
            else if (func != null && (func.Contains("SpBcp") || func == "GYSE_prescriptionDeleteSP"))
            {
                
                // SpBcp functions and the prescription-delete skeleton call use the SOAP 1.1
                // style: a SOAPAction header plus text/xml as both content type and Accept.
                request.Headers.Add("SOAPAction", Helper.soapActions[func]);
                request.ContentType = "text/xml; charset=utf-8";
                request.Accept = "text/xml";
                // Diagnostika: tényleges request URI + func rögzítése.
                try
                {
                    // Records the last target URI and func for these calls; any write failure is
                    // ignored so the diagnostic never stops the request.
                    string _bcp_dir = vars.inifiledir + @"\Nordebex\eesztErrorLog\Debug\";
                    System.IO.Directory.CreateDirectory(_bcp_dir);
                    string _bcp_dbgfile = (func.Contains("SpBcp")) ? "SpBcp_uri.txt" : "GyseSp_uri.txt";
                    System.IO.File.WriteAllText(_bcp_dir + _bcp_dbgfile, stsUri + "\r\nfunc=" + func, System.Text.Encoding.UTF8);
                }
                catch { }
            }
            else
            {
                // All remaining functions send a SOAPAction header together with a SOAP 1.2
                // content type.
                request.Headers.Add("SOAPAction", Helper.soapActions[func]);
                request.ContentType = "application/soap+xml;charset=\"utf-8\"";
            }

            if (func != null && (func.Contains("SpBcp") || func == "GYSE_prescriptionDeleteSP"))
            {
                // BCP/skeleton: a szerver text/xml-lel válaszol, ezért nem kérünk application/soap+xml-t (HTTP 406).
            }
            else
            {
                request.Accept = "application/soap+xml";
            }

            request.Method = "POST";
            request.ClientCertificates.Add(sslAuthCert);
            // Timeout in milliseconds, taken from the thread-static value that getResponse stored.
            request.Timeout = _timeout;

            return request;
        }

        /// <summary>
        /// Serialises the whole document through OuterXml to UTF-8 bytes and writes them to the
        /// request stream. GetResponse then blocks until a reply arrives or the timeout passes, and
        /// it throws WebException on HTTP error statuses, which getResponse catches.
        /// </summary>
        static WebResponse WriteToHttpStream(HttpWebRequest request, XmlDocument Request)
        {
            byte[] payload = Encoding.UTF8.GetBytes(Request.OuterXml);

            using (Stream outgoingStream = request.GetRequestStream())
            {
                using (StreamWriter sw = new StreamWriter(outgoingStream))
                {
                    outgoingStream.Write(payload, 0, payload.Length);
                }
            }

            payload = null;

            return request.GetResponse();
        }

        /// <summary>
        /// Reads the entire body into rawResponse before parsing it; fault elements inside the
        /// reply are not inspected here but are left for the caller's error checks.
        /// </summary>
        static XmlDocument ThrowIfSoapFault(WebResponse response, out string rawResponse)
        {
            rawResponse = "";
            using (Stream stream = response.GetResponseStream())
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    rawResponse = reader.ReadToEnd();
                                        XmlDocument result = ExtractDocumentFromResponse(rawResponse);

                    if (result == null) throw new Exception("Nem megfelelő SOAP válasz formátum");

                    return result;
                }
            }
        }

        /// <summary>
        /// PreserveWhitespace keeps whitespace nodes, so the document's OuterXml stays close to the
        /// text that was received.
        /// </summary>
        static XmlDocument ExtractDocumentFromResponse(string response)
        {        
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            
            try
            {
                doc.LoadXml(response);
            }
            catch (System.Exception)
            {
                // A body that is not XML is saved to a debug file for inspection, and then the
                // original parse exception is rethrown with its stack trace intact.
                try
                {
                    string _bcp_dir = vars.inifiledir + @"\Nordebex\eesztErrorLog\Debug\";
                    System.IO.Directory.CreateDirectory(_bcp_dir);
                    System.IO.File.WriteAllText(_bcp_dir + "Http_nonxml_resp.txt", response ?? "", System.Text.Encoding.UTF8);
                }
                catch { }
                throw;
            }

            return doc;
        }

        /// <summary>
        /// Returns true only when the TLS handshake reported no policy errors; the signature
        /// matches the RemoteCertificateValidationCallback delegate.
        /// </summary>
        bool ValidateServerCertificate(
              object sender,
              X509Certificate certificate,
              X509Chain chain,
              SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Splits a multipart/related body. The XML part replaces req.req and is returned, while
        /// each part with an application/ content type is searched for a PDF byte range, which is
        /// stored in req.Attachments under that part's Content-ID. If no XML part loads, req.req is
        /// returned unchanged.
        /// </summary>
        public static XmlDocument ParseMultipartResponse(WebResponse response, eesztRequest req)
        {
            using (var stream = response.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                byte[] fullBody = ms.ToArray();
                string bodyStr = Encoding.UTF8.GetString(fullBody);

                // boundary beolvasása
                string contentType = response.ContentType;
                // Accepts the boundary quoted or bare: group 1 captures an optional quote and the
                // backreference \1 requires the same closing quote, so boundary="abc" and
                // boundary=abc both give abc in group 2.
                Match boundaryMatch = Regex.Match(contentType, @"boundary=(""?)([^"";]+)\1", RegexOptions.IgnoreCase);

                if (!boundaryMatch.Success)
                    throw new Exception("Nem található MIME boundary a Content-Type fejlécben.");

                string boundary = "--" + boundaryMatch.Groups[2].Value;
                // Splitting on "--" plus the boundary also cuts off the closing "--" marker; the
                // remnant left after it is trimmed of dashes below and skipped because it has no
                // blank line.
                string[] parts = bodyStr.Split(new[] { boundary }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                    throw new Exception("Nem található egyetlen MIME rész sem.");
                XmlDocument doc = new XmlDocument();
                foreach (string part in parts)
                {
                    string trimmedPart = part.Trim('\r', '\n', '-');
                    // The first blank line separates a part's headers from its body; a part
                    // without one, such as the closing remnant, is skipped.
                    string[] split = Regex.Split(trimmedPart, @"\r?\n\r?\n", RegexOptions.Singleline);

                    if (split.Length < 2)
                    {
                        continue;
                    }

                    string headers = split[0];
                    // Tartalom kinyerése a második részből, a fejlécek után
                    string content = trimmedPart.Substring(headers.Length).TrimStart('\r', '\n');
                    
                    var match = Regex.Match(headers, @"Content-Type:\s*(.+)", RegexOptions.IgnoreCase);
                    string contentTypeHeader = match.Success ? match.Groups[1].Value.Trim() : null;

                    var cidMatch = Regex.Match(headers, @"Content-ID:\s*<(.+?)>", RegexOptions.IgnoreCase);
                    // A part without a Content-ID gets a random GUID as its key, so such parts do
                    // not overwrite each other in Attachments.
                    string cid = cidMatch.Success ? cidMatch.Groups[1].Value : Guid.NewGuid().ToString();

                
                    if (contentTypeHeader != null && contentTypeHeader.StartsWith("application/"))
                    {
                        // Keresd meg az eredeti streamben, melyik byte sorozat jön ez után:
                        byte[] headerBytes = Encoding.UTF8.GetBytes(headers);
                        // The body was decoded as UTF-8 for header parsing, which can alter binary
                        // bytes, so the attachment is copied from the raw byte array. The part's
                        // re-encoded headers (plain text) only serve to find its position there,
                        // and a part not found that way is skipped.
                        int fullIndex = IndexOfSequence(fullBody, headerBytes);
                        if (fullIndex < 0)
                        {
                            continue; // nem találtuk meg
                        }
                        // Looks for the %PDF signature starting at the part's header position and
                        // then for the first %%EOF after it; both searches run over the whole raw
                        // body.
                        int pdfStart = IndexOfSequence(fullBody, new byte[] { (byte)'%', (byte)'P', (byte)'D', (byte)'F' }, fullIndex);
                        int pdfEnd = pdfStart >= 0 ? IndexOfSequence(fullBody, Encoding.ASCII.GetBytes("%%EOF"), pdfStart) : -1;

                        if (pdfStart >= 0 && pdfEnd > pdfStart)
                        {
                            // For example, with %PDF at byte 100 and %%EOF at byte 900, the length
                            // is 800 + 5 = 805, covering bytes 100 to 904 so the five-byte marker
                            // is included.
                            int pdfLength = (pdfEnd - pdfStart) + 5; // +5 a %%EOF miatt
                            byte[] pdfBytes = new byte[pdfLength];
                            Array.Copy(fullBody, pdfStart, pdfBytes, 0, pdfLength);

                            
                            // Mentés, CID szerint
                            req.Attachments[cid] = pdfBytes;
                        }
                    }
                    else if (contentTypeHeader != null && contentTypeHeader.Contains("xml"))
                    {
                        try
                        {
                            // The same XmlDocument instance is reloaded for each XML part, so when
                            // there are several, the last one is what req.req ends up holding.
                            doc.LoadXml(content);
                             req.req = doc;
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("XML rész betöltése nem sikerült: " + ex.Message);
                        }
                    }

  
                }
                return req.req;
            }
        }
        /// <summary>
        /// Byte-by-byte search that returns the first index at or after startIndex where the whole
        /// needle matches, or -1 if there is none. An empty needle matches at startIndex, and a
        /// needle longer than the rest of the haystack returns -1 without entering the loop.
        /// </summary>
        public static int IndexOfSequence(byte[] haystack, byte[] needle, int startIndex = 0)
        {
            for (int i = startIndex; i <= haystack.Length - needle.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < needle.Length; j++)
                    if (haystack[i + j] != needle[j])
                    {
                        match = false;
                        break;
                    }
                if (match) return i;
            }
            return -1;
        }
    }
}
