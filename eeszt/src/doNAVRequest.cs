/*
 * Posts an XML document as UTF-8 application/xml and returns the reply parsed as XML. Successful
 * replies pass through ThrowIfMessageFault, which turns any parse failure into one format-error
 * exception. An HTTP error carrying a body is parsed and returned as though it were the answer, so
 * callers must inspect the document for error content.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;

namespace eeszt
{
    public class doNAVRequest
    {
        public static XmlDocument getResponse(string Uri, XmlDocument XMLRequest, int timeout)
        {
            try
            {
                HttpWebRequest oHrw = (HttpWebRequest)HttpWebRequest.Create(Uri);
                oHrw.Headers.Clear();
                oHrw.Method = "POST";
                oHrw.Accept = "application/xml";
                oHrw.ContentType = "application/xml";
                oHrw.Timeout = timeout;
                // These bytes serve both the debug file and the request body.
                byte[] data = System.Text.Encoding.UTF8.GetBytes(XMLRequest.OuterXml);
                // Every call overwrites the same debug file; its folder is created first.
                Directory.CreateDirectory(vars.inifiledir + "\\Nordebex\\NAVErrorLog\\Debug");
                using (FileStream fs = File.Create(vars.inifiledir+"\\Nordebex\\NAVErrorLog\\Debug\\__getToken_REQ.xml"))
                {
                    fs.Write(data, 0, data.Length);
                    fs.Close();
                }

                // The length is the UTF-8 byte count, not the string length.
                oHrw.ContentLength = data.LongLength;
                using (Stream stream = oHrw.GetRequestStream())
                    stream.Write(data, 0, data.Length);
                data = null;

                WebResponse oWebResponse = oHrw.GetResponse();
                string sResponse = string.Empty;
                using (var sr = new StreamReader(oWebResponse.GetResponseStream()))
                {
                    sResponse = sr.ReadToEnd();
                }
                return ThrowIfMessageFault(sResponse);
            }
            catch (WebException ex)
            {
                // The exception message is kept only when there is no response body to read.
                string ErrorResponse = ex.Message;
                if (ex.Response != null)
                {
                    using (var sr = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        ErrorResponse = sr.ReadToEnd();
                        XmlDocument errorDocument = new XmlDocument();
                        // An error body that is not XML makes LoadXml throw, and that exception
                        // leaves the method.
                        errorDocument.LoadXml(ErrorResponse);
                        return errorDocument;
                    }
                }
                else throw ex;
            }
            catch
            {
                throw;
            }
        }


        /// <summary>
        /// An empty or malformed reply produces the same message, and the parser's own exception is
        /// discarded.
        /// </summary>
        private static XmlDocument ThrowIfMessageFault(string response)
        {
            XmlDocument xmlResponse = null;
            try
            {
                xmlResponse = ExtractDocumentFromResponse(response);
                if (xmlResponse == null)
                {
                    throw new Exception();
                }
            }
            catch
            {
                throw new Exception("Nem megfelelő a válasz formátuma");
            }
            return xmlResponse;
        }
        private static XmlDocument ExtractDocumentFromResponse(string response)
        {
            var xmlDocument = new XmlDocument();
            // Whitespace nodes are kept, so OuterXml reproduces the reply's formatting as
            // received.
            xmlDocument.PreserveWhitespace = true;
            xmlDocument.LoadXml(response);

            return xmlDocument;
        }
    }
}
