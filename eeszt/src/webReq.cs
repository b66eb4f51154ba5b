/*
 * Wraps plain HTTP GET calls and checks XML service replies for an error status. webRequest
 * downloads a URL within a time limit and turns network failures into exceptions with clearer
 * messages. getToken and get build a token request on top of it and reject empty answers.
 * ThrowIfMessageFault parses a reply through ExtractDocumentFromResponse and throws with the
 * reply's code and message when its status is ERROR; otherwise it returns the parsed document.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;

namespace eeszt
{
    public class webReq
    {
        public const string userName = "USERNAME_PLACEHOLDER";
        public const string password = "PASSWORD_PLACEHOLDER";

        public const string secKey = "SECRET_KEY_PLACEHOLDER";
        /// <summary>
        /// Used by the one-argument webRequest; 60000 ms is one minute.
        /// </summary>
        public const int DefaultTimeoutMs = 60000;


        // Sima GET kérés, a válasz szövegével tér vissza.
        public static string webRequest(string url)
        {
            return webRequest(url, DefaultTimeoutMs);
        }

        // Ugyanaz, de tetszőleges időkorláttal.
        public static string webRequest(string url, int timeoutMs)
        {
            // Setting ServicePointManager.SecurityProtocol changes the protocols for every later
            // HTTPS connection in the process, not only for this request.
            try
            {
                // .NET Framework 4.x: ne csak a rendszer alapértelmezett TLS verziójára támaszkodjunk
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                    | SecurityProtocolType.Tls11
                    | SecurityProtocolType.Tls12;

                HttpWebRequest myHttpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                myHttpWebRequest.Method = "GET";
                // Timeout bounds the wait for the response and ReadWriteTimeout bounds each read
                // of the body, so a slow download can run longer than timeoutMs in total.
                myHttpWebRequest.Timeout = timeoutMs;
                myHttpWebRequest.ReadWriteTimeout = timeoutMs;
                // With KeepAlive off, the connection closes after each call instead of being
                // reused.
                myHttpWebRequest.KeepAlive = false;
                myHttpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                using (WebResponse webResponse = myHttpWebRequest.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
                    {
                        string result = reader.ReadToEnd() ?? "";
                        // The body is trimmed, so a reply of " abc\n" returns "abc".
                        return result.Trim();
                    }
                }
            }
            catch (WebException wex)
            {
                // Only timeouts and TLS or trust failures get a rewritten message. Other statuses
                // keep the original text, and the WebException stays available as InnerException.
                string msg = wex.Message;
                if (wex.Status == WebExceptionStatus.Timeout)
                    msg = "Időtúllépés a nordebex.hu SMS szerver elérésekor (" + timeoutMs + " ms): " + url;
                else if (wex.Status == WebExceptionStatus.SecureChannelFailure || wex.Status == WebExceptionStatus.TrustFailure)
                    msg = "SSL/TLS hiba a nordebex.hu elérésekor: " + wex.Message;
                throw new Exception(msg, wex);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static string getToken(string userName)
        {
            try
            {
                // The user name is percent-encoded and null is sent as empty, so "a b&c" travels
                // as a%20b%26c.
                string token = webRequest("https://nordebex.hu/sms/sms.php?func=getToken&userName=" + Uri.EscapeDataString(userName ?? ""));
                // A reply that is empty or only whitespace counts as no token and raises an
                // exception instead of returning an empty string.
                if (string.IsNullOrWhiteSpace(token))
                    throw new Exception("Üres token a nordebex.hu getToken válasza.");
                return token.Trim();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }



        // Visszafelé kompatibilitás (régi név)
        public static string get(string userName)
        {
            try
            {
                // Delegates unchanged to getToken.
                return getToken(userName);
            }
            catch (Exception e)
            {
                throw e;
            }
        }



        /// <summary>
        /// Egészségügyi portálos funkciók ellenőrzése, hogy a válasz a szórvány hiba helyett korrekt válasz legyen 
        /// és a funkciók korrekt válasz esetén visszatérhessenek a válasz értékével 
        /// </summary>
        /// <param name="response">Szolgáltatáshívás válasza</param>
        /// <returns>Korrekt válasz esetén a válasz XMLDocument</returns>
        /// <exception cref="Exception">Szolgáltatás hiba esetén a szolgáltatás által adott hibakóddal és hibaüzenettel dobja meg</exception>
        public static XmlDocument ThrowIfMessageFault(string response)
        {
            XmlDocument resultDocument = null;
            try
            {
                resultDocument = ExtractDocumentFromResponse(response);
                if (resultDocument == null)
                {
                    throw new Exception();
                }
            }
            catch (Exception)
            {
                // Every parse failure, including malformed or empty response text, is reported
                // with this same message, and the original exception is not attached.
                throw new Exception("Nem megfelelő a válasz formátuma");
            }

            // Only the first status, code and message elements anywhere in the document are read.
            // Any status text other than exactly ERROR passes as success. Example message:
            // "ERRORCODE: 12; MESSAGE: invalid id".
            if (((XmlElement)resultDocument.DocumentElement.GetElementsByTagName("status").Item(0)).InnerText == "ERROR")
            {
                string message = "ERRORCODE: " + ((XmlElement)resultDocument.DocumentElement.GetElementsByTagName("code").Item(0)).InnerText + "; MESSAGE: " + ((XmlElement)resultDocument.DocumentElement.GetElementsByTagName("message").Item(0)).InnerText;
                throw new Exception(message);
            }
            return resultDocument;
        }

        /// <summary>
        /// A válasz szövegéből XMLDocumentet készít
        /// </summary>
        /// <param name="response">Szolgáltatáshívás válasza</param>
        /// <returns>A válaszból betöltött XMLDocument</returns>
        private static XmlDocument ExtractDocumentFromResponse(string response)
        {
            XmlDocument doc = new XmlDocument();
            // Whitespace-only nodes are kept, so the document matches the response text node for
            // node; LoadXml throws XmlException on malformed input.
            doc.PreserveWhitespace = true;
            doc.LoadXml(response);
            return doc;
        }

    }

}
