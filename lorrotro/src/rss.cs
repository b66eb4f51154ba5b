/*
 * Polls an RSS feed in an endless loop, downloads it as UTF-8 text, parses each item and writes it
 * into a MySQL table. checkCycle drives fetchAndStoreRss, which picks the feed address from
 * vars.environment and then calls downloadRss and parseAndStore. parseAndStore opens one
 * connection, reads each item's fields through getNodeValue, converts the two dates and hands
 * every row to insertOrUpdateItem. Errors at each stage are written to eeszt.errorLog under the
 * shared errorPlace tag and become a false result or a skipped item instead of escaping, so the
 * loop keeps running. A successful pass waits intervalMinutes before the next one, a failed pass
 * one minute.
 */
using System;
using System.Net;
using System.Threading;
using System.Xml;
using MySql.Data.MySqlClient;
using eeszt;

namespace lorrotro
{
    public static class rss
    {
        /// <summary>
        /// Tag passed to every errorLog.writeError call in this class, so entries from here can be
        /// told apart.
        /// </summary>
        private static string errorPlace = "rss";
        /// <summary>
        /// Wait after a successful pass, in minutes; 5 becomes 5 * 60 * 1000 = 300000 ms in
        /// checkCycle.
        /// </summary>
        private static int intervalMinutes = 5;

        /// <summary>
        /// Never returns, and it blocks the calling thread between passes with Thread.Sleep.
        /// </summary>
        public static void checkCycle()
        {
            while (true)
            {
                bool ok = false;
                try
                {
                    ok = fetchAndStoreRss();
                }
                catch (Exception ex)
                {
                    // Catches anything the stages did not handle themselves, so one bad pass
                    // cannot end the loop.
                    eeszt.errorLog.writeError(errorPlace, "checkCycle: " + ex.Message);
                    ok = false;
                }

                if (ok)
                {
                    Thread.Sleep(intervalMinutes * 60 * 1000);
                }
                else
                {
                    Thread.Sleep(60000);   // 1 perc, ha sikertelen
                }
            }
        }

        private static bool fetchAndStoreRss()
        {
            // Only the exact value "tst2" selects the test feed; any other value, including null,
            // selects the live one.
            string url = (vars.environment == "tst2")
                ? "https://rss.office.eeszt.gov.hu/teszt/rss/eeszt"
                : "https://rss.office.eeszt.gov.hu/rss/eeszt";

            string xmlContent = downloadRss(url);
            // Null covers a failed download, since downloadRss returns null after logging; an
            // empty response also counts as a failed pass.
            if (string.IsNullOrEmpty(xmlContent))
                return false;

            return parseAndStore(xmlContent);
        }

        private static string downloadRss(string url)
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    // SSL/TLS protokoll beállítása (szükséges lehet régi .NET verzióknál)
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    // DownloadString throws on network errors and non-success HTTP statuses; the
                    // catch below turns those into null.
                    return client.DownloadString(url);
                }
            }
            catch (Exception ex)
            {
                eeszt.errorLog.writeError(errorPlace, "downloadRss: " + ex.Message);
                return null;
            }
        }

        private static bool parseAndStore(string xmlContent)
        {
            myConn connection = null;
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(xmlContent);

                // Namespace-ek a tartalomhoz
                var nsmgr = new XmlNamespaceManager(doc.NameTable);
                // These prefixes let getNodeValue's XPath name content:encoded, dc:creator and
                // dc:date; without the manager those prefixed queries would throw.
                nsmgr.AddNamespace("content", "http://purl.org/rss/1.0/modules/content/");
                nsmgr.AddNamespace("dc", "http://purl.org/dc/elements/1.1/");

                XmlNodeList items = doc.SelectNodes("//item");
                if (items == null || items.Count == 0)
                    return true;   // nincs elérhető tétel, de a feldolgozás sikeres volt

                connection = new myConn("mc1", true, "");
                // Connection failure is checked through active, with the reason taken from
                // errorString.
                if (!connection.active)
                {
                    eeszt.errorLog.writeError(errorPlace, "parseAndStore: " + connection.errorString);
                    return false;
                }

                // All items are written one at a time over the same connection; a failing item is
                // logged inside insertOrUpdateItem and the loop moves on.
                foreach (XmlNode item in items)
                {
                    string title = getNodeValue(item, "title");
                    string link = getNodeValue(item, "link");
                    string description = getNodeValue(item, "description");
                    string contentEncoded = getNodeValue(item, "content:encoded", nsmgr);
                    string pubDateRaw = getNodeValue(item, "pubDate");
                    string guid = getNodeValue(item, "guid");
                    string creator = getNodeValue(item, "dc:creator", nsmgr);
                    string dcDateRaw = getNodeValue(item, "dc:date", nsmgr);

                    // pubDate goes through the RSS-style patterns and dc:date through general
                    // parsing; either becomes null if unparseable.
                    DateTime? pubDate = parseRssDate(pubDateRaw);
                    DateTime? dcDate = parseIsoDate(dcDateRaw);

                    insertOrUpdateItem(connection.mc, title, link, description, contentEncoded, pubDate, guid, creator, dcDate);
                }

                return true;
            }
            catch (Exception ex)
            {
                eeszt.errorLog.writeError(errorPlace, "parseAndStore: " + ex.Message);
                return false;
            }
            finally
            {
                // Runs on every exit after the connection was created, including the early return
                // when it is not active.
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
        }

        /// <summary>
        /// nodeName is an XPath path relative to parentNode, so "title" finds a direct child and
        /// the first match wins. A missing node yields "" instead of null.
        /// </summary>
        private static string getNodeValue(XmlNode parentNode, string nodeName, XmlNamespaceManager nsmgr = null)
        {
            XmlNode node;
            if (nsmgr != null)
                node = parentNode.SelectSingleNode(nodeName, nsmgr);
            else
                node = parentNode.SelectSingleNode(nodeName);

            string text = node != null ? node.InnerText : null;
            return text ?? "";   // üres karakterlánc, ha a csomópont vagy érteke hiányzik
        }

        private static DateTime? parseRssDate(string dateStr)
        {
            if (string.IsNullOrEmpty(dateStr))
                return null;

            // Tried in order with the invariant culture; in the last pattern T and Z are matched
            // as literal characters.
            string[] formats = {
                "ddd, dd MMM yyyy HH:mm:ss 'GMT'",
                "ddd, dd MMM yyyy HH:mm:ss zzz",
                "ddd, dd MMM yyyy HH:mm:ss",
                "yyyy-MM-ddTHH:mm:ssZ"
            };
            DateTime result;
            // AdjustToUniversal converts a parsed offset to UTC, so hour 10 at offset +01:00 comes
            // back as hour 9.
            if (DateTime.TryParseExact(dateStr, formats, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out result))
                return result;
            // General parsing catches forms the exact patterns do not match.
            if (DateTime.TryParse(dateStr, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out result))
                return result;
            return null;
        }

        private static DateTime? parseIsoDate(string dateStr)
        {
            if (string.IsNullOrEmpty(dateStr))
                return null;

            DateTime result;
            if (DateTime.TryParse(dateStr, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out result))
                return result;
            return null;
        }

        private static void insertOrUpdateItem(MySqlConnection conn,
                                               string title,
                                               string link,
                                               string description,
                                               string contentEncoded,
                                               DateTime? pubDate,
                                               string guid,
                                               string creator,
                                               DateTime? dcDate)
        {
            // Items without a guid are skipped and never stored.
            if (string.IsNullOrEmpty(guid))
                return;

            try
            {
                // Az INSERT IGNORE "csendes" módban figyelmen kívül hagyja a duplikátumot az egyedi kulcs miatt
                var cmd = new MySqlCommand();
                cmd.Connection = conn;
                // INSERT IGNORE leaves an existing row untouched when a unique key clashes, so a
                // stored item is not updated by later passes.
                cmd.CommandText = @"
                    INSERT IGNORE INTO eeszt_rss (title, link, description, content_encoded, pubDate, guid, creator, dcDate)
                    VALUES (@title, @link, @description, @content_encoded, @pubDate, @guid, @creator, @dcDate)";
                // Limits are title 255, link 500, guid 500 and creator 255 characters; a
                // 600-character link is stored as its first 500. Description and content are
                // passed whole.
                cmd.Parameters.AddWithValue("@title", truncate(title, 255));
                cmd.Parameters.AddWithValue("@link", truncate(link, 500));
                cmd.Parameters.AddWithValue("@description", (object)description ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@content_encoded", (object)contentEncoded ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@pubDate", (pubDate != null) ? (object)pubDate : DBNull.Value);
                cmd.Parameters.AddWithValue("@guid", truncate(guid, 500));
                // An empty creator is stored as SQL NULL instead of an empty string.
                cmd.Parameters.AddWithValue("@creator", creator != "" ? (object)truncate(creator, 255) : DBNull.Value);
                cmd.Parameters.AddWithValue("@dcDate", (dcDate != null) ? (object)dcDate : DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // The failure is logged with the item's guid and swallowed, so the remaining items
                // are still stored and the pass still reports success.
                eeszt.errorLog.writeError(errorPlace, $"insertOrUpdateItem [{guid}]: " + ex.Message);
            }
        }

        /// <summary>
        /// Null and empty values come back unchanged; otherwise at most the first maxLength UTF-16
        /// characters are kept.
        /// </summary>
        private static string truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }
    }
}
