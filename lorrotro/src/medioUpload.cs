/*
 * Runs an endless worker that polls the elojegy table for reservations waiting to be sent and
 * passes each one to eesztCommandThread.medioUploadReservation. checkCycle owns the database
 * connection and the shared command, and handles one row per pass. upload turns a row into a
 * parameter string and returns either "OK" or the exception text. On success checkCycle marks the
 * row as uploaded; on failure it stores the error text and a retry delay in seconds. A health
 * check is also sent about every five minutes.
 */
using System;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.IO.Compression;
using System.Diagnostics;
using System.Net.Http;
using MySql.Data.MySqlClient;
using System.Data;
using eeszt;
using System.Runtime.InteropServices.ComTypes;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace lorrotro
{
    class medioUpload
    {


        public myConn ActiveConnection;
        public getMyData CurrentQuery;
        /// <summary>
        /// One command object serves both UPDATE statements, so its parameters are cleared before
        /// each use to drop values from the previous row.
        /// </summary>
        public MySqlCommand command;

        public string errorPlace = "medioUpload";



        public medioUpload()
        {
            command = new MySqlCommand();
                  
        }

        /// <summary>
        /// Never returns. The outer loop reconnects, and the inner loop handles rows until an
        /// exception makes it close the connection and break back out to reconnect.
        /// </summary>
        public void checkCycle()
        {
            while (true)
            {
                try
                {
                    if (ActiveConnection != null)
                    {
                        ActiveConnection.Close();
                        ActiveConnection = null;
                    }
                    ActiveConnection = new myConn("mc1", true);
                    // An inactive connection is not worked with. The loop waits 10 seconds and
                    // builds a new one.
                    if (!ActiveConnection.active)
                    {
                        Thread.Sleep(10 * 1000);
                        continue;
                    }
                }
                catch (Exception x)
                {
                    errorLog.writeErrorMedio(errorPlace, x.Message);
                    Thread.Sleep(20 * 1000);
                    continue;
                }

                // This must be bound again after every reconnect, because the previous connection
                // was closed and set to null.
                command.Connection = ActiveConnection.mc;

                var watch = new Stopwatch();
                watch.Start();
                // The five-minute head start makes the first check fire at once after each connect
                // (0 + 5 >= 5). The check then resets it to zero, so later checks come every five
                // minutes.
                TimeSpan healthCheckHeadStart = TimeSpan.FromMinutes(5);

                while (true)
                {

                    if ((watch.Elapsed + healthCheckHeadStart) >= TimeSpan.FromMinutes(5))
                    {
                        // automata health check
                        eesztCommandThread.medioHealthCheck("");
                        watch.Restart();
                        healthCheckHeadStart = TimeSpan.Zero;
                    }


                    try
                    {
                        // foglalasok
                        CurrentQuery = new getMyData(@"SELECT *, TIMESTAMP(datum, tol) as tol1, TIMESTAMP(datum, ig) as ig1 from elojegy WHERE mediobcpcommand = '1'  OR (mediobcpcommand >= 20 AND TIME_TO_SEC(TIMEDIFF(NOW(), medioerrorts)) >= mediobcpcommand) ORDER BY az LIMIT 1", ActiveConnection.mc);
                        // The query picks one row by az order: either a new request
                        // (mediobcpcommand '1') or a failed one whose counter, read as seconds,
                        // has passed since medioerrorts. For example, counter 40 with an error 45
                        // seconds ago is due.
                        var elojegyok = CurrentQuery.dt.Rows;
                        if (elojegyok.Count > 0)
                        {
                            string elojegyAz = elojegyok[0]["az"].ToString();
                            string uploadRes = upload(elojegyok[0]);
                            // Any other return value counts as failure, including an empty
                            // exception message.
                            if (uploadRes == "OK")
                            {
                                // foglalás sikeresen feltöltve, buci frissités
                                command.Parameters.Clear();
                                command.CommandText = "UPDATE elojegy SET uploadedtomymedio = 1, mediobcpcommand=0 WHERE az=@az";
                                command.Parameters.AddWithValue("@az", elojegyAz);
                                command.ExecuteNonQuery();
                            }
                            else
                            {
                                // feltöltés sikertelen, buci növelés és hibaüzenet tárolása
                                int retryCounter = int.Parse(elojegyok[0]["mediobcpcommand"].ToString());
                                // A counter of 1, or anything below 20, becomes 20. Values from 20
                                // to 289 grow by 20, so 40 becomes 60. Values above 290 stay as
                                // they are.
                                int nextRetryCounter = 20;

                                if (retryCounter >= 20 && retryCounter < 290)
                                    nextRetryCounter = retryCounter + 20;
                                if (retryCounter > 290)
                                    nextRetryCounter = retryCounter;

                                command.Parameters.Clear();
                                // NOW() restarts the waiting window that the SELECT measures
                                // against the new counter.
                                command.CommandText = "UPDATE elojegy SET mediobcpcommand = '" + nextRetryCounter.ToString() + "', medioerror= @medioerror, medioerrorts=NOW() WHERE az=@az";
                                command.Parameters.AddWithValue("@medioerror", uploadRes);
                                command.Parameters.AddWithValue("@az", elojegyAz);
                                command.ExecuteNonQuery();
                            }
                        }
                        else
                        {
                            // The loop sleeps only when nothing is due. After handling a row it
                            // queries again at once.
                            Thread.Sleep(10 * 1000);
                        }
                        CurrentQuery = null;


                    }
                    catch (Exception x)
                    {
                        // Dropping the connection and breaking hands recovery to the outer loop,
                        // which opens a new connection.
                        ActiveConnection.Close();
                        ActiveConnection = null;
                        CurrentQuery = null;
                        errorLog.writeErrorMedio(errorPlace, x.Message);
                        Thread.Sleep(10 * 1000);
                        break;
                    }
                    

                }
                

            }

        }

        


        /// <summary>
        /// tol1 and ig1 come from the SQL TIMESTAMP(datum, tol/ig) columns. modify is always sent
        /// as 1. A throw from medioUploadReservation or from a bad column becomes the returned
        /// message.
        /// </summary>
        public string upload(DataRow elojegyRow)
        {
            try
            {
                string param = "";
                eesztCommandThread._addParam(ref param, "elojegyaz", elojegyRow["az"].ToString());
                eesztCommandThread._addParam(ref param, "modify", "1");
                eesztCommandThread._addParam(ref param, "user_az", elojegyRow["user_az"].ToString());
                eesztCommandThread._addParam(ref param, "tol", Convert.ToDateTime(elojegyRow["tol1"]).ToString("yyyy-MM-dd HH:mm:ss"));
                eesztCommandThread._addParam(ref param, "ig", Convert.ToDateTime(elojegyRow["ig1"]).ToString("yyyy-MM-dd HH:mm:ss"));
                
                eesztCommandThread.medioUploadReservation(param);
                return "OK";

            }
            catch (Exception x)
            {
                return x.Message;
            }
        }




    }
}
