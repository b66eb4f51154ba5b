/*
 * Fetches a prescription's extended detail from a remote service and writes selected fields into
 * the eerec row named by the message. Both methods read their inputs from msg with getStringParam.
 * They build an eesztRequest by setting a node and tag prefix and then adding parameters under
 * them, send it, and copy the response values into eerec over a second connection.
 * REC_getPrescriptionDetailExt can replace the caller identity with values from the users, rendelo
 * and intezet tables, stores six columns and reports the outcome to wTitle with code 205.
 * REC_getPrescriptionDetailExtRev uses the message identity as given, stores two columns, and
 * reports only failures, with code 206.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml;
using MySql.Data.MySqlClient;
using MySql.Data.Types;
using System.Data;
using eeszt;

namespace lorrotro
{
	public static partial class eesztCommandThread
	{
        public static void REC_getPrescriptionDetailExt(string msg)
        {
            string myPath = "REC_getPresciptionDetailExt";
            // Both connections are declared outside the try so that the finally block can close
            // whichever is still open, whether the method returns early, throws or succeeds.
            myConn MyConn = null, MyConn4 = null;
            try
            {
                string samlId = getStringParam(msg, "samlId");
                string UserId = getStringParam(msg, "UserId");
                string UserName = getStringParam(msg, "UserName");
                string ClientUserId = getStringParam(msg, "ClientUserId");
                string organizationId = getStringParam(msg, "organizationId");
                string organizationName = getStringParam(msg, "organizationName");
                string organizationUnitId = getStringParam(msg, "organizationUnitId");
                string organizationUnitName = getStringParam(msg, "organizationUnitName");
                string eerec_az = getStringParam(msg, "eerec_az");
                string eeszt_id = getStringParam(msg, "EESZTID");
                string version = getStringParam(msg, "version");
                string wTitle = getStringParam(msg, "wTitle");
                string SURGOS = getStringParam(msg, "surgos");
                string SURGOS_OK = getStringParam(msg, "surgosOk");
                string users_az = getStringParam(msg, "users_az");
                string r_az = getStringParam(msg, "r_az");

                // If this connection cannot be opened, the method logs the error and returns
                // without sending any message to wTitle.
                MyConn = new myConn("mc1", true, "");
                if (!MyConn.active)
                {
                    errorLog.writeError(myPath, MyConn.errorString);
                    return;
                }

                // The database lookup replaces the identity fields only when both users_az and
                // r_az are non-empty; otherwise the values from the message are sent unchanged.
                if (users_az != "" && r_az != "")
                {
                    getMyData adatok = new getMyData("SELECT * FROM users WHERE az='" + MySqlHelper.EscapeString(users_az) + "'", MyConn.mc);
                    // Rows[0] throws when the query returns no row. That exception is caught below
                    // and reported to wTitle as a 205 "ER-" message.
                    DataRow user = adatok.dt.Rows[0];
                    adatok = new getMyData("SELECT * FROM rendelo WHERE az='" + MySqlHelper.EscapeString(r_az) + "'", MyConn.mc);
                    DataRow rendelo = adatok.dt.Rows[0];
                    // Only the first row of intezet is read; it supplies the fallback organization
                    // name.
                    adatok = new getMyData("SELECT * FROM intezet", MyConn.mc);
                    DataRow intezet = adatok.dt.Rows[0];

                    // The same eeUser value fills all three user identity fields, and each of them
                    // is sent twice, under both initiator and representedUser.
                    UserId = user["eeUser"].ToString();
                    UserName = user["eeUser"].ToString();
                    ClientUserId = user["eeUser"].ToString();
                    organizationId = rendelo["euszolgaz"].ToString();
                    string s = rendelo["szolg_nev"].ToString();
                    // Example: if szolg_nev is an empty string and Int_nev holds a name,
                    // organizationName becomes that Int_nev value.
                    if (s == "") s = intezet["Int_nev"].ToString();
                    organizationName = s;
                    organizationUnitId = rendelo["R_azon"].ToString();
                    organizationUnitName = rendelo["R_neve"].ToString();
                }


                // Int32.Parse throws FormatException on an empty or non-numeric samlId. That
                // exception reaches the catch and is reported as a 205 error.
                eesztRequest request = new eesztRequest("REC_getPrescriptionDetailExt",
                                                        Helper.geturi("REC_getPrescriptionDetailExt"),
                                                        vars.findSaml(Int32.Parse(samlId)).saml, 10000,
                                                        vars.findSaml(Int32.Parse(samlId)).privateCert, -1);
                request.kapcs = eeszt_id;
                request.tablename = "EESZTID";
                request.logging_add("");

                // Each group of parameters is added right after node and tag_prefix are set, so
                // every req_param_add call is made under the settings assigned most recently.
                // Moving a call past a node assignment changes the group it is made under.
                request.node = "v11:businessMessageHeader, v12:initiator";
                request.tag_prefix = "v12";
                request.req_param_add("userId", UserId, 1);
                request.req_param_add("userName", UserName, 1);
                request.req_param_add("clientUserId", ClientUserId, 1);
                request.req_param_add("applicationId", vars.applicationId, 1);
                request.req_param_add("applicationName", vars.applicationName, 1);
                request.req_param_add("applicationFunction", myPath, 1);
                request.req_param_add("organizationId", organizationId, 1);
                request.req_param_add("organizationName", organizationName, 1);
                request.req_param_add("organizationUnitId", organizationUnitId, 1);
                request.req_param_add("organizationUnitName", organizationUnitName, 1);

                request.node = "v11:businessMessageHeader, v12:representedUser";
                request.tag_prefix = "v12";
                request.req_param_add("userId", UserId, 1);
                request.req_param_add("userName", UserName, 1);
                request.req_param_add("clientUserId", ClientUserId, 1);

                request.node = "v1:businessMessageContent, v1:receptId, v13:EESZTID";
                request.tag_prefix = "v13";
                request.req_param_add("id", eeszt_id, 1);
                request.req_param_add("version", "", 1);

                request.node = "v1:businessMessageContent";
                request.tag_prefix = "v1";
                // lekerdezoId and intezmenyId reuse UserId and organizationId, so they carry the
                // database values whenever the lookup above ran.
                request.req_param_add("lekerdezoId", UserId, 1);
                request.req_param_add("intezmenyId", organizationId, 1);
                request.req_param_add("surgos", SURGOS, 1); // SURGOS
                request.req_param_add("surgosOk", SURGOS_OK, 1); // SURGOS_OK

                request.node = "businessMessageContent";
                request.tag_prefix = "";



                // The update below reads res_param[0] and res_param[1] for gyogyszerTermekLeiras
                // and diagnozisMegnevezes. The order of these two res_param_add calls and those
                // indices must agree.
                request.res_param_add("gyogyszerTermekLeiras", 1, "");

				request.node = "businessMessageContent";
				request.tag_prefix = "";

				 request.res_param_add("diagnozisMegnevezes", 1, "");

                


				if (!request.request())
				{
					errorLog.writeError(myPath, request.errorMessage);
					
					throw new System.ArgumentException(request.errorMessage); // it is for the catch
				}
				// A response with no businessMessageContent element ends the method quietly: no
				// row is updated, no message is sent, and finally closes MyConn.
				if(request.resp.GetElementsByTagName("businessMessageContent").Count == 0) return;

				string szakorvosiJavaslatotKiallitoOrvosId;
				string szakorvosiJavaslatKiallitasiDatuma;
				string kozgyogyIgazolvanySzama;
				string kozgyogyIgazolvanyErvenyessege;
				szakorvosiJavaslatotKiallitoOrvosId = "";
				szakorvosiJavaslatKiallitasiDatuma = "";
				kozgyogyIgazolvanySzama = "";
				kozgyogyIgazolvanyErvenyessege = "";
				// These four values are read straight from the response rather than through
				// res_param. Each takes the InnerText of the first element with that tag name; for
				// example, with two kozgyogyIgazolvanySzama elements only the first is kept.
				XmlNodeList szakorvosiJavaslatotKiallitoOrvosIdNodes = request.resp.GetElementsByTagName("szakorvosiJavaslatotKiallitoOrvosId");
				XmlNodeList szakorvosiJavaslatKiallitasiDatumaNodes = request.resp.GetElementsByTagName("szakorvosiJavaslatKiallitasiDatuma");
				XmlNodeList kozIs = request.resp.GetElementsByTagName("kozgyogyIgazolvanySzama");
				XmlNodeList kozIEr = request.resp.GetElementsByTagName("kozgyogyIgazolvanyErvenyessege");
				// A missing element leaves its value as an empty string, and the update then
				// writes that empty string over the column.
				if (kozIs.Count != 0)
				{
					kozgyogyIgazolvanySzama = kozIs.Item(0).InnerText;

				}
				if (kozIEr.Count != 0)
				{
					kozgyogyIgazolvanyErvenyessege = kozIEr.Item(0).InnerText;

				}
				if (szakorvosiJavaslatotKiallitoOrvosIdNodes.Count != 0)
				{
					szakorvosiJavaslatotKiallitoOrvosId = szakorvosiJavaslatotKiallitoOrvosIdNodes.Item(0).InnerText;
				}
				if (szakorvosiJavaslatKiallitasiDatumaNodes.Count != 0)
				{

					szakorvosiJavaslatKiallitasiDatuma = szakorvosiJavaslatKiallitasiDatumaNodes.Item(0).InnerText;
				}

				// The second connection is opened only after the remote call has succeeded. If it
				// fails, the method returns without a message, and finally still closes MyConn.
				MyConn4 = new myConn("mc4", true, "");
				if (!MyConn4.active)
				{
					errorLog.writeError(myPath, MyConn4.errorString);
					return;
				}
				MySqlCommand updateCmd = new MySqlCommand();
				updateCmd.Connection = MyConn4.mc;
				// All values are bound as parameters. The row is matched by az = eerec_az, and if
				// no row matches, ExecuteNonQuery updates nothing and raises no error.
				updateCmd.CommandText = "UPDATE eerec SET gyogyszerTermekLeiras = @gyogyszerTermekLeiras, diagnozisMegnevezes = @diagnozisMegnevezes,  kozgyogyIgazolvanySzama = @kozgyogyIgazolvanySzama,  kozgyogyIgazolvanyErvenyessege = @kozgyogyIgazolvanyErvenyessege,  szakorvosiJavaslatotKiallitoOrvosId = @szakorvosiJavaslatotKiallitoOrvosId,  szakorvosiJavaslatKiallitasiDatuma = @szakorvosiJavaslatKiallitasiDatuma WHERE az = @az";
				updateCmd.Parameters.AddWithValue("@gyogyszerTermekLeiras", request.res_param[0].Value.ToString());
				updateCmd.Parameters.AddWithValue("@diagnozisMegnevezes", request.res_param[1].Value.ToString());
				updateCmd.Parameters.AddWithValue("@kozgyogyIgazolvanySzama", kozgyogyIgazolvanySzama);
				updateCmd.Parameters.AddWithValue("@kozgyogyIgazolvanyErvenyessege", kozgyogyIgazolvanyErvenyessege);
				updateCmd.Parameters.AddWithValue("@szakorvosiJavaslatotKiallitoOrvosId", szakorvosiJavaslatotKiallitoOrvosId);
				updateCmd.Parameters.AddWithValue("@szakorvosiJavaslatKiallitasiDatuma", szakorvosiJavaslatKiallitasiDatuma);
				updateCmd.Parameters.AddWithValue("@az", eerec_az);
				updateCmd.ExecuteNonQuery();




				// This closes the mc1 connection; MyConn4 is closed below, as on every path.
				MyConn.Close();
                // Setting MyConn to null stops the finally block from closing it a second time.
                MyConn = null;
                updateCmd = null;
                // On success the 205 message has an empty payload, while the catch sends the
                // exception text prefixed with "ER-".
                cdHandler.sendCdMessage(wTitle, 205, "");
            }
            catch (Exception exc)
            {
                errorLog.writeError(myPath, exc.Message, exc);
                // wTitle is read again from msg here because the copy declared inside the try is
                // out of scope in the catch.
                string wTitle = getStringParam(msg, "wTitle");
                cdHandler.sendCdMessage(wTitle, 205, "ER-" + exc.Message);  // 205 gyógyszerDetails
            }
            finally
            {
                // The null checks skip connections that were never created or were already
                // released on the success path.
                if (MyConn != null && MyConn.mc != null) MyConn.Close();
                if (MyConn4 != null && MyConn4.mc != null) MyConn4.Close();
            }
        }



        /// <summary>
        /// Sends the same request as REC_getPrescriptionDetailExt, but always uses the identity
        /// from the message and stores only gyogyszerTermekLeiras and diagnozisMegnevezes. No
        /// message is sent to wTitle on success or on the early returns; only an exception produces
        /// the 206 "ER-" message.
        /// </summary>
        public static void REC_getPrescriptionDetailExtRev(string msg)
        {
            string myPath = "REC_getPresciptionDetailExtRev";
            try
            {
                string samlId = getStringParam(msg, "samlId");
                string UserId = getStringParam(msg, "UserId");
                string UserName = getStringParam(msg, "UserName");
                string ClientUserId = getStringParam(msg, "ClientUserId");
                string organizationId = getStringParam(msg, "organizationId");
                string organizationName = getStringParam(msg, "organizationName");
                string organizationUnitId = getStringParam(msg, "organizationUnitId");
                string organizationUnitName = getStringParam(msg, "organizationUnitName");
                string eerec_az = getStringParam(msg, "eerec_az");
                string eeszt_id = getStringParam(msg, "EESZTID");
                string version = getStringParam(msg, "version");
                string wTitle = getStringParam(msg, "wTitle");
                string SURGOS = getStringParam(msg, "surgos");
                string SURGOS_OK = getStringParam(msg, "surgosOk");

                // As above, a non-numeric samlId makes Int32.Parse throw, and the exception is
                // reported to wTitle with code 206.
                eesztRequest request = new eesztRequest("REC_getPrescriptionDetailExtRev",
                                                        Helper.geturi("REC_getPrescriptionDetailExtRev"),
                                                        vars.findSaml(Int32.Parse(samlId)).saml, 10000,
                                                        vars.findSaml(Int32.Parse(samlId)).privateCert, -1);
                request.kapcs = eeszt_id;
                request.tablename = "EESZTID";
                request.logging_add("");

                request.node = "v11:businessMessageHeader, v12:initiator";
                request.tag_prefix = "v12";
                request.req_param_add("userId", UserId, 1);
                request.req_param_add("userName", UserName, 1);
                request.req_param_add("clientUserId", ClientUserId, 1);
                request.req_param_add("applicationId", vars.applicationId, 1);
                request.req_param_add("applicationName", vars.applicationName, 1);
                request.req_param_add("applicationFunction", myPath, 1);
                request.req_param_add("organizationId", organizationId, 1);
                request.req_param_add("organizationName", organizationName, 1);
                request.req_param_add("organizationUnitId", organizationUnitId, 1);
                request.req_param_add("organizationUnitName", organizationUnitName, 1);

                request.node = "v11:businessMessageHeader, v12:representedUser";
                request.tag_prefix = "v12";
                request.req_param_add("userId", UserId, 1);
                request.req_param_add("userName", UserName, 1);
                request.req_param_add("clientUserId", ClientUserId, 1);


                request.node = "v1:businessMessageContent, v1:receptId, v13:EESZTID";
                request.tag_prefix = "v13";
                request.req_param_add("id", eeszt_id, 1);
                request.req_param_add("version", "", 1);

                request.node = "v1:businessMessageContent";
                request.tag_prefix = "v1";
                request.req_param_add("lekerdezoId", UserId, 1);
                request.req_param_add("intezmenyId", organizationId, 1);
                request.req_param_add("surgos", SURGOS, 1); // SURGOS
                request.req_param_add("surgosOk", SURGOS_OK, 1); // SURGOS_OK

                request.node = "businessMessageContent";
                request.tag_prefix = "";



                // res_param[0] and res_param[1] in the update below depend on these two calls
                // staying in this order.
                request.res_param_add("gyogyszerTermekLeiras", 1, "");

                request.node = "businessMessageContent";
                request.tag_prefix = "";

                 request.res_param_add("diagnozisMegnevezes", 1, "");




                if (!request.request())
                {
                    errorLog.writeError(myPath, request.errorMessage);
                    
                    throw new System.ArgumentException(request.errorMessage); // it is for the catch
                }
                // With no businessMessageContent element, the method returns before opening any
                // database connection.
                if (request.resp.GetElementsByTagName("businessMessageContent").Count == 0)
                    return;

                // MyConn4 is a local here and has no finally block, so it is closed only on the
                // path that reaches MyConn4.Close below.
                myConn MyConn4 = new myConn("mc4", true, "");
                if (!MyConn4.active)
                {
                    errorLog.writeError(myPath, MyConn4.errorString);
                    return;
                }
                MySqlCommand updateCmd = new MySqlCommand();
                updateCmd.Connection = MyConn4.mc;
                // Only the two columns taken from res_param are written. The four extra fields
                // stored by REC_getPrescriptionDetailExt are neither read nor changed here.
                updateCmd.CommandText = "UPDATE eerec SET gyogyszerTermekLeiras = @gyogyszerTermekLeiras, diagnozisMegnevezes = @diagnozisMegnevezes WHERE az = @az";
                updateCmd.Parameters.AddWithValue("@gyogyszerTermekLeiras", request.res_param[0].Value.ToString());
                updateCmd.Parameters.AddWithValue("@diagnozisMegnevezes", request.res_param[1].Value.ToString());
                updateCmd.Parameters.AddWithValue("@az", eerec_az);
                updateCmd.ExecuteNonQuery();


                MyConn4.Close();
                MyConn4 = null;
                updateCmd = null;
            }
            catch (Exception exc)
            {
                errorLog.writeError(myPath, exc.Message, exc);
                string wTitle = getStringParam(msg, "wTitle");
                // The code here is 206, where REC_getPrescriptionDetailExt uses 205, so the
                // receiver can tell which of the two requests failed.
                cdHandler.sendCdMessage(wTitle, 206, "ER-" + exc.Message);  // 206 gyógyszerDetails
            }
        }
    }
}
