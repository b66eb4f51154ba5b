/*
 * Sends one HTTP request built from the public fields and returns the whole response body as a
 * string. The constructor sets defaults (GET, a 10000 ms timeout, empty strings). The caller
 * overwrites the fields it needs and then calls webRequest, which skips every optional part still
 * left as an empty string.
 */
using System;
using System.Text;
using System.Net;
using System.IO;

namespace eeszt
{
    public class HTTPReq
    {
        public string url;
        public string method;
        public string contentType;
        public string data;
        /// <summary>
        /// One raw "Name: value" line, passed to Headers.Add(string), which throws if the line has
        /// no colon.
        /// </summary>
        public string header;
        /// <summary>
        /// Milliseconds, as HttpWebRequest.Timeout takes them.
        /// </summary>
        public int timeout;
        public string usr;
        public string pw;
        public string Bearer;


        public HTTPReq(string url)
        {
            this.url = url;
            this.method = "GET";
            this.contentType = "";
            this.data = "";
            this.header = "";
            this.timeout = 10000;
            this.usr = "";
            this.pw = "";
            this.Bearer = "";
        }

        public string webRequest()
        {
            try
            {

                HttpWebRequest oHrw = (HttpWebRequest)HttpWebRequest.Create(url);
                // Clearing first means only the headers set below are sent.
                oHrw.Headers.Clear();
                oHrw.Method = method;
                if (contentType != "") oHrw.ContentType = contentType;
                if (header != "") oHrw.Headers.Add(header);
                oHrw.Timeout = timeout;


                // The default empty usr sends no Basic header.
                if (usr != "")
                {

                    // Credentials are joined as usr:pw, encoded as ISO-8859-1, then Base64; for
                    // example usr "a" and pw "b" give "a:b", which becomes "YTpi".
                    string auth = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(usr + ":" + pw));

                    oHrw.Headers.Add("Authorization", "Basic " + auth);

                } // if

                if (Bearer != "")
                {
                    oHrw.Headers.Add("Authorization", "Bearer " + Bearer);
                }


                if (data != "")
                {
                    // The body is sent as UTF-8, and ContentLength is the byte count rather than
                    // the character count, so multibyte text is not cut short.
                    byte[] d = System.Text.Encoding.UTF8.GetBytes(data);
                    oHrw.ContentLength = d.LongLength;
                    using (Stream stream = oHrw.GetRequestStream())
                        stream.Write(d, 0, d.Length);
                    d = null;
                }

                // GetResponse throws a WebException for error status codes, so only successful
                // bodies are returned; every exception reaches the caller through the catch below.
                WebResponse oWebResponse = oHrw.GetResponse();
                string sResponse = string.Empty;
                using (var sr = new StreamReader(oWebResponse.GetResponseStream()))
                {
                    sResponse = sr.ReadToEnd();
                }
                return sResponse;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
