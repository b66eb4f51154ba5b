/*
 * Appends timestamped error lines to per-day text files under vars.inifiledir, which have three
 * separate log folders, and records communication details as rows in a MySQL table. The three file
 * writers share globals.errorFileWriting as a busy flag. Each waits up to about ten seconds for it
 * to clear, sets it while appending, and clears it afterwards or on failure. If the flag never
 * clears, the entry is dropped. Every method here swallows its own exceptions, so logging never
 * throws back into the caller.
 */
using System;
using System.IO;
using System.Threading;
using MySql.Data.MySqlClient;

namespace eeszt
{
    public static class errorLog
    {
        // Two writers that pass the flag check at the same moment append one after the other.
        static readonly object appendLock = new object();

        /// <summary>
        /// Delegates to the three-argument overload with no exception, so only the message text is
        /// logged.
        /// </summary>
        public static void writeError(string errorPlace, string error)
        {
            writeError(errorPlace, error, null);
        }

        public static void writeError(string errorPlace, string error, Exception ex)
        {
            string entryText = "";
            try
            {
                // Only the stack trace is appended, joined directly to the message with no
                // separator; the exception's message is not included.
                if (ex != null) entryText = error + ex.StackTrace;
                else entryText = error;

                // Polls the busy flag at most ten times, one second apart, so a caller can block
                // for roughly ten seconds while another writer holds it.
                for (int i = 0; i < 10; i++)
                {
                    if (!globals.errorFileWriting)
                    {
                        break;
                    }
                    Thread.Sleep(1000);
                }
                // Still busy after the wait: the entry is discarded rather than written.
                if (globals.errorFileWriting) return;
                // Marks the log as busy. The flag is cleared after the append or in the catch
                // block, so a failed write does not leave it stuck.
                globals.errorFileWriting = true;

                DateTime act_date_time = DateTime.Now;
                // Both the log folder and its Debug subfolder are created here; writeDebugFile
                // writes into that Debug subfolder.
                string tmpDir = vars.inifiledir + @"\Nordebex\eesztErrorLog\";
                if (!Directory.Exists(tmpDir))
                    Directory.CreateDirectory(tmpDir);
                tmpDir = vars.inifiledir + @"\Nordebex\eesztErrorLog\Debug\";
                if (!Directory.Exists(tmpDir))
                    Directory.CreateDirectory(tmpDir);

                tmpDir = vars.inifiledir + @"\Nordebex\eesztErrorLog\";
                // The file name starts with the date as yyyyMMdd, so each calendar day's entries
                // go to one file that is created on first append.
                lock (appendLock)
                using (var sw = File.AppendText(tmpDir + act_date_time.ToString("yyyyMMdd") + "eesztErrorLog.txt"))
                {
                    string logLine = "";
                    // Both branches build the same line: place, colon, a timestamp with
                    // milliseconds, a semicolon and two spaces, then the entry text.
                    if (ex != null) logLine = errorPlace + ": " + act_date_time.ToString("yyyy-MM-dd HH:mm:ss.fffZ;  ") + entryText;
                    else logLine = errorPlace + ": " + act_date_time.ToString("yyyy-MM-dd HH:mm:ss.fffZ;  ") + entryText;
                    sw.WriteLine(logLine);
                }

                globals.errorFileWriting = false;
            }
            catch (Exception exi)
            { globals.errorFileWriting = false; }
        }

        /// <summary>
        /// Overwrites the named file in the Debug subfolder with UTF-8 text. A null content becomes
        /// an empty file, and any failure is silently ignored.
        /// </summary>
        public static void writeDebugFile(string fileName, string content)
        {
            try
            {
                string logDir = vars.inifiledir + @"\Nordebex\eesztErrorLog\Debug\";
                // CreateDirectory does nothing when the folder already exists, so no existence
                // check is needed.
                Directory.CreateDirectory(logDir);
                File.WriteAllText(logDir + fileName, content ?? "", System.Text.Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Uses the same busy-flag protocol as writeError but writes to its own folder and daily
        /// file, and takes no exception.
        /// </summary>
        public static void writeErrorNAV(string errorPlace, string error)
        {
            try
            {
                for (int i = 0; i < 10; i++)
                {
                    if (!globals.errorFileWriting)
                    {
                        break;
                    }
                    Thread.Sleep(1000);
                }
                if (globals.errorFileWriting) return;
                globals.errorFileWriting = true;
                DateTime act_date_time = DateTime.Now;
                string tmpDir = vars.inifiledir + @"\Nordebex\NAVErrorLog\";
                if (!Directory.Exists(tmpDir))
                    Directory.CreateDirectory(tmpDir);
                tmpDir = vars.inifiledir + @"\Nordebex\NAVErrorLog\Debug\";
                if (!Directory.Exists(tmpDir))
                    Directory.CreateDirectory(tmpDir);
                tmpDir = vars.inifiledir + @"\Nordebex\NAVErrorLog\";
                lock (appendLock)
                using (var sw = File.AppendText(tmpDir + act_date_time.ToString("yyyyMMdd") + "NAVErrorLog.txt"))
                {
                    string logLine = errorPlace + ": " + act_date_time.ToString("yyyy-MM-dd HH:mm:ss.fffZ;  ") + error;
                    sw.WriteLine(logLine);
                }

                globals.errorFileWriting = false;
            }
            catch (Exception exi)
            { globals.errorFileWriting = false; }
        }
        /// <summary>
        /// Same protocol again, with its own folder and daily file.
        /// </summary>
        public static void writeErrorMedio(string errorPlace, string error)
        {
            try
            {
                for (int i = 0; i < 10; i++)
                {
                    if (!globals.errorFileWriting)
                    {
                        break;
                    }
                    Thread.Sleep(1000);
                }
                if (globals.errorFileWriting) return;
                globals.errorFileWriting = true;
                DateTime act_date_time = DateTime.Now;
                string tmpDir = vars.inifiledir + @"\Nordebex\MedioErrorLog\";
                if (!Directory.Exists(tmpDir))
                    Directory.CreateDirectory(tmpDir);
                
                tmpDir = vars.inifiledir + @"\Nordebex\MedioErrorLog\Debug\";
                if (!Directory.Exists(tmpDir))
                    Directory.CreateDirectory(tmpDir);

                tmpDir = vars.inifiledir + @"\Nordebex\MedioErrorLog\";
                lock (appendLock)
                using (var sw = File.AppendText(tmpDir + act_date_time.ToString("yyyyMMdd") + "MedioErrorLog.txt"))
                {
                    string logLine = errorPlace + ": " + act_date_time.ToString("yyyy-MM-dd HH:mm:ss.fffZ;  ") + error;
                    sw.WriteLine(logLine);
                }

                globals.errorFileWriting = false;
            }
            catch (Exception exi)
            { globals.errorFileWriting = false; }
        }



        /// <summary>
        /// Opens a connection, purges old rows from dpnaplo.commdebug, then inserts one new row. A
        /// connection that fails to open is reported through writeError instead.
        /// </summary>
        public static void commdebug(string kapcs, string esetkapcs, string tablename, string tipname, string details)
        {
            myConn mConn = null;
            try
            {
                mConn = new myConn("mc4", true);
                if (!mConn.active)
                {
                    errorLog.writeError("errorLog/commDebug", mConn.errorString);
                    return;
                }

                MySqlCommand myCommand = new MySqlCommand();
                myCommand.Connection = mConn.mc;
                // The retention is converted to seconds; for example, 7 days gives 7 * 24 * 3600 =
                // 604800. Rows older than that, by their ts column, are deleted.
                int deletetime = vars.detailedLogDays * 24 * 3600;
                myCommand.CommandText = "DELETE FROM `dpnaplo`.`commdebug` where TIME_TO_SEC(TIMEDIFF(NOW(), ts)) > '" + deletetime.ToString() + "'";
                myCommand.ExecuteNonQuery();



                // Values are escaped with MySqlHelper.EscapeString. Null kapcs or esetkapcs are
                // stored as empty strings, and tip is always '0'.
                myCommand.CommandText = "INSERT INTO dpnaplo.commdebug (kapcs, esetkapcs, tablename, tip, tipname, details) VALUES ('" + MySqlHelper.EscapeString(kapcs ?? "") + "', '" + MySqlHelper.EscapeString(esetkapcs ?? "") + "', '" + MySqlHelper.EscapeString(tablename) + "', '0', '" + MySqlHelper.EscapeString(tipname) + "', '" + MySqlHelper.EscapeString(details) + "')";
                myCommand.ExecuteNonQuery();
                mConn.Close();
                mConn = null;
            }
            catch (Exception exc)
            { if (mConn != null && mConn.mc != null) mConn.Close(); }
        }
    }
}
