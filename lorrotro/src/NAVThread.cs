/*
 * Polls the szamla table forever, taking one row whose upload_status is 1, 3, 4 or 5 and passing
 * its az to eesztCommandThread.queryTransactionStatus. Each outer pass opens a fresh myConn, so a
 * broken connection is rebuilt on the next pass, and failures are logged before a longer pause.
 * getStringParam reads one value out of a "key=value;" string.
 */
using System;
using System.Linq;

using System.Data;

using System.Threading;
using eeszt;

namespace lorrotro
{
    class NAVThread
    {
        /// <summary>
        /// Tag written with each error log entry so entries show which loop wrote them.
        /// </summary>
        public static string errorPlace = "NAVUpload thread";
        
        public static myConn mc1;
        public static getMyData md;


        public static void invoiceAutoStatusCheck()
        {
            while (true)
            {
                #region mysql connecting
                try
                {
                    // Closes the previous pass's connection before opening a new one.
                    if (mc1 != null)
                    {
                        mc1.Close();
                        mc1 = null;
                    }
                    mc1 = new myConn("mc1", true);
                    // An inactive connection is retried after 3 seconds without logging.
                    if (!mc1.active)
                    {
                        Thread.Sleep(3000);
                        continue;
                    }
                }
                catch (Exception hiba)
                {
                    eeszt.errorLog.writeErrorNAV(errorPlace, hiba.Message);
                    Thread.Sleep(20000);
                    continue;
                }
                #endregion

                // Runs one pass only, because both the success and error paths end with break and
                // return to the reconnect step.
                while (true)
                {
                    try
                    {
                        // ORDER BY upload_status with LIMIT 1 takes lower statuses first, so a
                        // status 1 row goes before a status 4 row.
                        md = new getMyData("SELECT az from szamla WHERE upload_status = 1 OR upload_status = 3 OR upload_status = 4 OR upload_status = 5 ORDER BY upload_status LIMIT 1", mc1.mc);
                        DataRowCollection rows = md.dt.Rows;
                        if(rows.Count >0 )
                        {
                            string az = rows[0]["az"].ToString();
                            #region NAV request status
                            string requeststatus = "1";

                            eesztCommandThread.queryTransactionStatus(az, ref requeststatus);
                            #endregion
                        }
                        md = null;
                    }
                    catch (Exception ex)
                    {
                        mc1.Close();
                        mc1 = null;
                        md = null;
                        eeszt.errorLog.writeError(errorPlace, ex.Message);
                        Thread.Sleep(10000);
                        break;
                    }

                    Thread.Sleep(1000);
                    break;
                }
                Thread.Sleep(2000);
            }            
        }
        
        #region function that returns with value of param
        public static string getStringParam(string s, string param)
        {
            try
            {
                // A key counts only at the start or after a ";", so "UserId" is not found inside
                // "ClientUserId".
                if ((";" + s).IndexOf(";" + param + "=") == -1) return "";
                // For s "a=1;b=2;" and param "b", ";b=" starts at index 4 of ";a=1;b=2;", so
                // skipping param.Length + 2 starts at index 7 and yields "2;".
                string st = (";" + s).Substring((";" + s).IndexOf(";" + param + "=") + param.Length + 2); //ez vissza adja a param mögötti részt
                // The value must end with ";". Without it, IndexOf gives -1 and Substring throws
                // to the caller.
                st = st.Substring(0, st.IndexOf(";")); //ez vissza adja csak a value részt.
                // An empty value comes back as a single space, unlike a missing key, which gives
                // "".
                if (st == "") st = " ";
                return st;
            }
            catch(Exception ki)
            {
                throw ki;
            }
        }
        #endregion


    }
}
