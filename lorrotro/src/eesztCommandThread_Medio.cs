/*
 * Sends data to a MyMedio web service: a user's time slots as a calendar, single bookings as
 * reservations, and a health probe. Each method first gets a bearer token from medioGetToken,
 * which returns "" on failure. The upload methods also read the institution's MyMedio id from the
 * first row of intezet. medioUploadScedule reports to the caller's window through cdHandler with
 * code 8002 rather than throwing. medioUploadReservation throws, and medioHealthCheck only logs.
 */
using System;
using System.Windows.Forms;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using eeszt;
namespace lorrotro
{
    public static partial class eesztCommandThread
    {
        /// <summary>
        /// Reads wTitle, mymedioid and usersaz from msg. A failure inside the try is reported as
        /// "ER-" plus its message, and "DONE" follows in both cases.
        /// </summary>
        public static void medioUploadScedule(string msg)
        {
            string methodName = "medioUploadScedule";
            string wTitle = getStringParam(msg, "wTitle");
            string mymedioId = getStringParam(msg, "mymedioid");
            string usersAz = getStringParam(msg, "usersaz");
            myConn myc = null;

            try
            {
                myc = new myConn("mc1", true, "");
                // An inactive connection goes to the general error log, then is thrown so the
                // catch below also reports it.
                if (!myc.active) { eeszt.errorLog.writeError(methodName, myc.errorString); throw new Exception(myc.errorString); }

                MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand();
                cmd.Connection = myc.mc;

                // Takes every slot row of the user. Rows whose tip is not 1, 2 or 3 add nothing to
                // the schedule.
                cmd.CommandText = "SELECT * FROM idopontok WHERE users_az=@uaz";
                cmd.Parameters.AddWithValue("@uaz", usersAz);
                System.Data.DataTable slots = new System.Data.DataTable();
                using (MySql.Data.MySqlClient.MySqlDataAdapter adapter = new MySql.Data.MySqlClient.MySqlDataAdapter(cmd))
                {
                    adapter.Fill(slots);
                }
                // The array is built by string concatenation of each object's JObject.ToString
                // text. With no usable rows it stays "[]".
                string scheduleJson = "[";
                foreach (System.Data.DataRow dr in slots.Rows)
                {
                    if (dr["tip"].ToString() == "1")
                    {
                        dynamic j = new JObject();
                        j.type = "3";
                        // Weeks start on Monday and week 1 is the first with four days in the new
                        // year. The Thursday of the slot's week names both its year and its week,
                        // so an early January date in week 52 or 53 goes with the year before.
                        DateTime thursday = Convert.ToDateTime(dr["enabled_from"]);
                        // A Friday, 2021-01-01, has DayOfWeek 5, so (5+6)%7 = 4 and it moves 3-4 =
                        // -1 day to Thursday 2020-12-31, giving year 2020 and week 53. A Sunday
                        // (0) moves back 3 days.
                        thursday = thursday.AddDays(3 - ((int)thursday.DayOfWeek + 6) % 7);
                        j.year = thursday.Year.ToString();
                        j.week = System.Globalization.CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(
                                        thursday,
                                        System.Globalization.CalendarWeekRule.FirstFourDayWeek,
                                        DayOfWeek.Monday);
                        // Days are numbered Monday 0 to Sunday 6. DayOfWeek counts Sunday as 0, so
                        // Sunday is set apart and every other day is shifted down by one.
                        if (Convert.ToDateTime(dr["enabled_from"]).DayOfWeek == DayOfWeek.Sunday)
                        {
                            j.day = 6;
                        }
                        else
                        {
                            j.day = (int)Convert.ToDateTime(dr["enabled_from"]).DayOfWeek - 1;
                        }
                        // Keeps the first five characters, so "08:30:00" becomes "08:30". A value
                        // shorter than five characters throws and aborts the whole upload into the
                        // ER- path.
                        j.timeStart = dr["tol"].ToString().Substring(0, 5);
                        j.timeEnd = dr["ig"].ToString().Substring(0, 5);
                        // Puts the separator only before the second and later objects.
                        if (scheduleJson != "[") scheduleJson += ",\r\n";
                        scheduleJson += ((string)j.ToString());
                    }
                    if (dr["tip"].ToString() == "2")
                    {
                        dynamic j = new JObject();
                        j.type = "0";
                        j.year = "";
                        j.week = "";
                        // Unboxes nap directly as int and subtracts one, so nap 1 becomes day 0. A
                        // column stored as another numeric type would throw here.
                        j.day = (int)dr["nap"] - 1;
                        j.timeStart = dr["tol"].ToString().Substring(0, 5);
                        j.timeEnd = dr["ig"].ToString().Substring(0, 5);
                        if (scheduleJson != "[") scheduleJson += ",\r\n";
                        scheduleJson += ((string)j.ToString());
                    }
                    if (dr["tip"].ToString() == "3")
                    {
                        dynamic j = new JObject();
                        // Here the week number comes from enabled_from itself, not its Thursday.
                        // Week 10 gives type "1" and week 11 gives type "2".
                        if (System.Globalization.CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(
                                         Convert.ToDateTime(dr["enabled_from"]),
                                         System.Globalization.CalendarWeekRule.FirstFourDayWeek,
                                         DayOfWeek.Monday) % 2 == 0)
                        {
                            j.type = "1";
                        }
                        else
                            j.type = "2";
                        j.year = "";
                        j.week = "";
                        if (Convert.ToDateTime(dr["enabled_from"]).DayOfWeek == DayOfWeek.Sunday)
                        {
                            j.day = 6;
                        }
                        else
                        {
                            j.day = (int)Convert.ToDateTime(dr["enabled_from"]).DayOfWeek - 1;
                        }
                        j.timeStart = dr["tol"].ToString().Substring(0, 5);
                        j.timeEnd = dr["ig"].ToString().Substring(0, 5);
                        if (scheduleJson != "[") scheduleJson += ",\r\n";
                        scheduleJson += ((string)j.ToString());
                    }
                }
                scheduleJson += "]";

                // The token is fetched only after the JSON is built. An empty token is turned into
                // an exception for the catch.
                string myToken = medioGetToken();
                if (myToken == "") throw new Exception("Sikertelen tokenkérés");

                getMyData gmd = new getMyData("SELECT mymedioid FROM intezet", myc.mc);

                // An empty intezet table makes Rows[0] throw, which is then reported as an error.
                string intezetMedioId = gmd.dt.Rows[0]["mymedioid"].ToString();

                eeszt.HTTPReq req;

                // A fixed object with type 0 and null fields is posted to the same calendar
                // address before the schedule. If this request throws, the schedule is not sent.
                req = new eeszt.HTTPReq("https://app.kvery.io/query/api/YOUR_API_ID/calendars/" + intezetMedioId + "/" + mymedioId);
                req.method = "POST";
                req.contentType = "application/json; charset=UTF-8";
                req.Bearer = myToken;
                req.data = "{\"type\": 0, \"year\": null,\"week\": null,\"day\": 0,\"timeStart\": null,\"timeEnd\": null}";
                req.webRequest();


                // The second request carries the whole array built above.
                req = new eeszt.HTTPReq("https://app.kvery.io/query/api/YOUR_API_ID/calendars/" + intezetMedioId + "/" + mymedioId);
                req.method = "POST";
                req.contentType = "application/json; charset=UTF-8";
                req.Bearer = myToken;
                req.data = scheduleJson;
                req.webRequest();
            }
            catch (Exception ex)
            {
                cdHandler.sendCdMessage(wTitle, 8002, "ER-" + ex.Message);
            }
            // The connection is closed after both success and failure, provided it was created.
            if (myc != null && myc.mc != null) myc.Close();

            cdHandler.sendCdMessage(wTitle, 8002, "DONE");

        }

        /// <summary>
        /// Asks the token server for a MyMedio token; returns "" when none could be had (the reason
        /// goes to the MyMedio error log).
        /// </summary>
        public static string medioGetToken()
        {
            try
            {
                return webReq.getToken(webReq.userName);
            }
            catch (Exception ex)
            {
                // The reason is logged rather than thrown. Every caller in this class turns ""
                // into its own exception.
                eeszt.errorLog.writeErrorMedio("medioGetToken", ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Sends one booking (keys elojegyaz, modify, user_az, tol, ig) to the institution's MyMedio
        /// reservations. Throws on any failure; the message says why (MyMedio's own reason when it
        /// refused the booking).
        /// </summary>
        public static void medioUploadReservation(string msg)
        {
            // The token comes first, so no database connection is opened when it fails.
            string myToken = medioGetToken();
            if (myToken == "") throw new Exception("Sikertelen tokenkérés");

            string intezetMedioId;
            // The connection is only used to read the institution id and is closed in finally even
            // when inactive or when the query throws. intezetMedioId is assigned only when the
            // query succeeds.
            myConn myc = new myConn("mc1", true, "");
            try
            {
                if (!myc.active) throw new Exception(myc.errorString);
                getMyData gmd = new getMyData("SELECT mymedioid FROM intezet", myc.mc);
                intezetMedioId = gmd.dt.Rows[0]["mymedioid"].ToString();
            }
            finally
            {
                myc.Close();
            }

            // The five message values are copied as strings under the keys id, modify, userAz,
            // timeStart and timeEnd.
            dynamic j = new JObject();
            j.id = getStringParam(msg, "elojegyaz");
            j.modify = getStringParam(msg, "modify");
            j.userAz = getStringParam(msg, "user_az");
            j.timeStart = getStringParam(msg, "tol");
            j.timeEnd = getStringParam(msg, "ig");

            eeszt.HTTPReq req = new eeszt.HTTPReq("https://app.kvery.io/query/api/YOUR_API_ID/reservations/" + intezetMedioId);
            req.method = "POST";
            req.contentType = "application/json; charset=UTF-8";
            req.Bearer = myToken;
            req.data = ((string)j.ToString());
            try
            {
                req.webRequest();
            }
            catch (System.Net.WebException wex) when (wex.Response != null)
            {
                string ans;
                using (var sr = new System.IO.StreamReader(wex.Response.GetResponseStream())) ans = sr.ReadToEnd();
                JObject err = JObject.Parse(ans);
                throw new Exception("MyMedio: " + (string)err["message"], wex);
            }
        }

        /// <summary>
        /// Checks that MyMedio answers (token, then its health query). Never throws; a failure is
        /// written to the MyMedio error log.
        /// </summary>
        public static void medioHealthCheck(string msg)
        {
            try
            {
                string myToken = medioGetToken();
                if (myToken == "") throw new Exception("Sikertelen tokenkérés");

                eeszt.HTTPReq req = new eeszt.HTTPReq("https://app.kvery.io/query/api/YOUR_API_ID/health");
                req.Bearer = myToken;
                string ans = req.webRequest();
                // The answer must be JSON with status "OK". Otherwise the whole answer goes into
                // the logged message, and an answer that is not JSON fails in Parse and is logged
                // the same way.
                if ((string)JObject.Parse(ans)["status"] != "OK") throw new Exception("MyMedio: " + ans);
            }
            catch (Exception ex)
            {
                eeszt.errorLog.writeErrorMedio("medioHealthCheck", ex.Message);
            }
        }

    }
}
