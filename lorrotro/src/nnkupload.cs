/*
 * Runs an endless polling loop that, over its own MySQL connection, takes the lowest az row in
 * oszir_mikro_lelet with NNKNotify '4' and passes it to eesztCommandThread.OSZIRLeletKuldes as
 * "az=<id>;". The outer loop reopens the connection and command. The inner loop polls, waiting one
 * second after finding a row and sixty seconds otherwise. An error in the inner loop closes the
 * connection, logs the message unless it is "_", waits a minute and falls back to the outer loop
 * to reconnect.
 */
using System;
using MySql.Data.MySqlClient;
using eeszt;

namespace lorrotro
{
    class nnkupload
    {
        public static string errorPlace = "nnkUpload thread";
        public static MySqlCommand command;
        public static myConn mc1;
        public static getMyData md;
        public static int sleep;

        public static void checkCycle()
        {
            while (true)
            {
                try
                {
                    if(mc1 != null)
                    {
                        mc1.Close();
                        mc1 = null;
                    }

                    if(command != null)
                        command = null;

                    mc1 = new myConn("mc1", true);

                    // An inactive connection restarts the outer loop immediately, without the
                    // one-minute wait used when opening throws.
                    if (!mc1.active)
                        continue;

                    command = new MySqlCommand();
                }
                catch
                {
                    System.Threading.Thread.Sleep(60000);
                    continue;
                }

                while (true)
                {
                    try
                    {
                        sleep = 60000;
                        md = null;
                        md = new getMyData("SELECT az FROM oszir_mikro_lelet WHERE NNKNotify = '4' ORDER BY az LIMIT 1", mc1.mc);
                        if (md.dt.Rows.Count != 0)
                        {
                            string id = md.dt.Rows[0]["az"].ToString();
                            eesztCommandThread.OSZIRLeletKuldes("az=" + id + ";");
                            // A row was found, so the next matching row is checked after one
                            // second instead of sixty.
                            sleep = 1000;
                        }
                    }
                    catch (Exception e)
                    {
                        mc1.Close();
                        mc1 = null;
                        md = null;

                        if (e.Message != "_")
                        {
                            eeszt.errorLog.writeError(errorPlace, e.Message);
                        }

                        System.Threading.Thread.Sleep(60000);
                        break;
                    }

                    System.Threading.Thread.Sleep(sleep);
                }
            }
        }
    }
}
