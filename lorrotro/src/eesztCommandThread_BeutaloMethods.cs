/*
 * Three static handlers on the partial eesztCommandThread class each take a parameter string msg,
 * read values from it with getStringParam, and open a MySQL connection through myConn. Each then
 * builds an eesztRequest: the message header is filled with XMLHelper.setInnerNs, and the body is
 * filled by setting node and tag_prefix before each group of req_param_add calls. After request()
 * succeeds, the search handler clears the eeBeu table and copies the returned records into it. The
 * update handler stores the returned id in cytbeu and sets eset.platancyto to 1; the delete
 * handler sets platancyto to 0 and removes the cytbeu row. Each handler reports its outcome with
 * cdHandler.sendCdMessage to the window named by wTitle, using its own CommThreadActionEnum value,
 * and any failure text starts with "ER-".
 */
using eeszt;
using MySql.Data.MySqlClient;
using System;
using System.Data;

namespace lorrotro
{
    public static partial class eesztCommandThread
    {


        /// <summary>
        /// Builds a search request for the patient in the karton row whose az equals the kapcs
        /// parameter, over the fromDate–toDate period, and runs it. The records returned replace
        /// the whole content of eeBeu. The window is then sent an empty text on success, "ER-" with
        /// a message when nothing is found, or "ER-" with the exception text on failure. It returns
        /// early with no window message if either database connection fails to open.
        /// </summary>
        public static void BEU_searcheBeutalo(string msg)
        {
            // Used both as the key for errorLog entries and as the applicationFunction header
            // value.
            string funcName = "BEU_searcheBeutalo";
            // Declared outside the try as null so that the finally block can tell whether a
            // connection is still held, including after an early return.
            myConn _mc = null;
            try
            {
                getMyData _getMyData;
                DataRow _dr;

                string _samlId = eesztCommandThread.getStringParam(msg, "samlId");
                string _vuserId = eesztCommandThread.getStringParam(msg, "UserId");
                string _vuserName = eesztCommandThread.getStringParam(msg, "UserName");
                string _vclientUserId = eesztCommandThread.getStringParam(msg, "ClientUserId");
                string _vorganizationId = eesztCommandThread.getStringParam(msg, "organizationId");
                // Takes the six characters starting at index 1, so an id such as "X123456YZ" gives
                // "123456". An organizationId shorter than seven characters throws
                // ArgumentOutOfRangeException, which the catch reports as "ER-".
                string _vIntezetKod = _vorganizationId.Substring(1, 6);

                string _vorganizationName = eesztCommandThread.getStringParam(msg, "organizationName");
                string _vorganizationUnitId = eesztCommandThread.getStringParam(msg, "organizationUnitId");
                string _vorganizationUnitName = eesztCommandThread.getStringParam(msg, "organizationUnitName");

                string _breakGlass = eesztCommandThread.getStringParam(msg, "breakGlass");
                string _breakGlassOk = eesztCommandThread.getStringParam(msg, "breakGlassOk");
                string _kapcs = eesztCommandThread.getStringParam(msg, "kapcs");
                string _wtitle = eesztCommandThread.getStringParam(msg, "wTitle");
                string _fromDate = eesztCommandThread.getStringParam(msg, "fromDate");
                string _toDate = eesztCommandThread.getStringParam(msg, "toDate");

                // Connection "mc1" serves the lookups. If it is inactive, only the error log gets
                // an entry and the caller's window receives nothing.
                _mc = new myConn("mc1", true);
                if (!_mc.active)
                {
                    errorLog.writeError(funcName, _mc.errorString);
                    return;
                }

                //karton adatok lekérdezése:
                _getMyData = new getMyData("SELECT * FROM karton WHERE karton.az='" + MySqlHelper.EscapeString(_kapcs) + "'", _mc.mc);

                // Rows[0] throws when no karton row matches kapcs, and the catch turns that into
                // an "ER-" message.
                _dr = _getMyData.dt.Rows[0];

                _getMyData = new getMyData("SELECT techUser, techUserName from intezet ", _mc.mc);
                // Only the first intezet row counts; the boolean column is compared through its
                // string form, so only "True" enables the flag.
                bool _techUser = _getMyData.dt.Rows[0]["techUser"].ToString() == "True";

                // The technical-user path needs both the global vars.techUser switch and the
                // database flag. Otherwise the SAML assertion and certificate come from the
                // session selected by samlId.
                eesztRequest _eesztRequest = null;
                //Tech user esetén:
                if (vars.techUser && _techUser)
                {
                    // Must run before vars.xs is read, because the SAML and certificate for
                    // the technical user are taken from there right after.
                    getSamlWithX509();
                    samls _tsamls = vars.xs;
                    _eesztRequest = new eesztRequest("BEU_searcheBeutalo", Helper.geturi("BEU_searcheBeutalo"), _tsamls.saml, 20000, _tsamls.privateCert, -1);
                    // _getMyData still holds the intezet query at this point, so all three header
                    // user fields are overwritten with the same techUsername value instead of the
                    // values from msg.
                    _vuserId = _getMyData.dt.Rows[0]["techUsername"].ToString();
                    _vuserName = _getMyData.dt.Rows[0]["techUsername"].ToString();
                    _vclientUserId = _getMyData.dt.Rows[0]["techUsername"].ToString();
                }
                else
                {
                    // int.Parse throws FormatException for a non-numeric samlId. findSaml is
                    // called twice with the same id, once for the assertion and once for the
                    // private certificate.
                    _eesztRequest = new eesztRequest("BEU_searcheBeutalo", Helper.geturi("BEU_searcheBeutalo"), vars.findSaml(int.Parse(_samlId)).saml, 20000, vars.findSaml(int.Parse(_samlId)).privateCert, -1);
                }

                // kapcs and tablename tie this request to the karton row it was made for.
                _eesztRequest.kapcs = _kapcs;
                _eesztRequest.tablename = "karton";
                _eesztRequest.logging_add("");

                // node and tag_prefix are request state that the following req_param_add calls
                // use, so each group of parameters below is preceded by a new node/prefix pair.
                _eesztRequest.node = "v11:businessMessageHeader, v12:initiator";
                _eesztRequest.tag_prefix = "v12";

                _eesztRequest.req_param_add("userId", _vuserId, 1);
                _eesztRequest.req_param_add("userName", _vuserName, 1);
                _eesztRequest.req_param_add("clientUserId", _vclientUserId, 1);
                _eesztRequest.req_param_add("applicationId", vars.applicationId, 1);

                // Every header value below is written into elements of this namespace.
                string _messageHeaderV1NS = "http://eeszt.gov.hu/ns/common/ws/messageHeaderTypes/v1";

                XMLHelper.setInnerNs(_eesztRequest.req, "userId", _vuserId, _messageHeaderV1NS);
                XMLHelper.setInnerNs(_eesztRequest.req, "userName", _vuserName, _messageHeaderV1NS);
                XMLHelper.setInnerNs(_eesztRequest.req, "clientUserId", _vclientUserId, _messageHeaderV1NS);
                XMLHelper.setInnerNs(_eesztRequest.req, "applicationId", vars.applicationId, _messageHeaderV1NS, 1);
                XMLHelper.setInnerNs(_eesztRequest.req, "applicationName", vars.applicationName, _messageHeaderV1NS, 1);
                XMLHelper.setInnerNs(_eesztRequest.req, "applicationFunction", funcName, _messageHeaderV1NS, 1);
                XMLHelper.setInnerNs(_eesztRequest.req, "organizationId", _vorganizationId, _messageHeaderV1NS, 1);
                XMLHelper.setInnerNs(_eesztRequest.req, "organizationName", _vorganizationName, _messageHeaderV1NS, 1);
                XMLHelper.setInnerNs(_eesztRequest.req, "organizationUnitId", _vorganizationUnitId, _messageHeaderV1NS, 1);
                XMLHelper.setInnerNs(_eesztRequest.req, "organizationUnitName", _vorganizationUnitName, _messageHeaderV1NS, 1);

                _eesztRequest.node = "v1:businessMessageContent";
                _eesztRequest.tag_prefix = "v1";

                // az_tip selects the identifier: "0" aborts before any remote call, "1" also sends
                // TAJ, and any other value sends no TAJ element and uses the EU column for
                // IDErtek.
                if (_dr["az_tip"].ToString() == "0")
                {
                    throw new Exception("A betegnek egyetlen azonosítója sincs kitöltve!");
                }
                else if (_dr["az_tip"].ToString() == "1")
                    _eesztRequest.req_param_add("TAJ", _dr["TAJ"].ToString(), 1);

                //Az ellenőrzés után fele:
                _eesztRequest.node = "v1:businessMessageContent, v1:betegID";
                // The betegID child uses the v13 prefix, unlike its v1 parent.
                _eesztRequest.tag_prefix = "v13";

                _eesztRequest.req_param_add("IDTipus", _dr["az_tip"].ToString(), 1);
                // For az_tip "1" IDErtek repeats the TAJ value; otherwise it is the EU column.
                if (_dr["az_tip"].ToString() == "1") _eesztRequest.req_param_add("IDErtek", _dr["TAJ"].ToString(), 1);
                else _eesztRequest.req_param_add("IDErtek", _dr["EU"].ToString(), 1);

                // Back to the content node for the remaining fields. The dates are passed on
                // exactly as received in msg.
                _eesztRequest.node = "v1:businessMessageContent";
                _eesztRequest.tag_prefix = "v1";
                // The institution code derived from organizationId above.
                _eesztRequest.req_param_add("ellatointezmeny", _vIntezetKod, 1);
                _eesztRequest.req_param_add("breakGlass", _breakGlass, 1);
                _eesztRequest.req_param_add("breakGlassOk", _breakGlassOk, 1);
                _eesztRequest.req_param_add("beutaloIdoszakKezdet", _fromDate, 1);
                _eesztRequest.req_param_add("beutaloIdoszakVege", _toDate, 1);

                // A failed call is logged here and rethrown. The catch logs it a second time and
                // sends "ER-" with the same text.
                if (!_eesztRequest.request())
                {
                    errorLog.writeError(funcName, _eesztRequest.errorMessage);
                    throw new System.ArgumentException(_eesztRequest.errorMessage);
                }

                // A response without any businessMessageContent element counts as no result. eeBeu
                // is then left as it was, and the finally block closes mc1.
                if (_eesztRequest.resp.GetElementsByTagName("businessMessageContent").Count == 0)
                {
                    cdHandler.sendCdMessage(_wtitle, CommThreadActionEnum.cte_eeBeuEsztSearch, "ER-Nem található beutaló.");
                    return;
                }

                //Összegyűjtjük az adatokat:
                _mc.Close();
                _mc = null;
                // mc1 is closed and the insert runs on a separate "mc4" connection. From here _mc
                // refers to mc4, so an early return or exception leaves mc4 for the finally block
                // to close.
                _mc = new myConn("mc4", true);
                if (!_mc.active)
                {
                    errorLog.writeError(funcName, _mc.errorString);
                    return;
                }

                MySqlCommand _cmd = new MySqlCommand();
                _cmd.Connection = _mc.mc;

                // Clears every row of eeBeu, not only rows for this kapcs, so the table holds only
                // the latest search. It is emptied even when a later conversion error stops the
                // insert.
                _cmd.CommandText = "DELETE FROM eeBeu";
                _cmd.ExecuteNonQuery();

                string _respXml = _eesztRequest.resp.OuterXml;
                // Converts the whole response XML into a DataTable, naming the content element and
                // the record element to read.
                DataTable _dt = xmlToTable.ToTable(ref _respXml, "businessMessageContent", "s01:eBeutalo");

                // Names later read from each result row. Apart from the leading kapcs, the order
                // follows the INSERT column list below.
                string[] colNames = {"id","integrationId","nem"
        ,"firstName","lastName","TAJ"
        ,"IDTipus","IDErtek","city","street"
        ,"ZIP","1_firstName","1_lastName"
        ,"szuletesiDatum","betegErtesites"
        ,"2_firstName","2_lastName","stampNo"
        ,"orvosErtesites","beutaloOka","utazasiKoltsegTeritesTipus"
        ,"beutaloNaploSorszam","korelozmeny","beutaloDiagnozis"
        ,"beutaloDiagnozisLeiras","beutaloSzoveg","konziliumKerdes"
        ,"teruletiEllatasiKotelezettsegFennal","OENO"
        ,"keresoKeptelensegMiattSoronKivul"
        ,"tappenzesNaploszam","utazasiUtalvanySzama"
        ,"intezmenykod","intezmenyMegnevezes","szervezetiEgysegKod"
        ,"szervezetiEgysegMegnevezes"
        ,"finanszirozasiKod"
        ,"1_intezmenykod","1_intezmenyMegnevezes"
        ,"1_szervezetiEgysegKod","1_szervezetiEgysegMegnevezes"
        ,"1_finanszirozasiKod","beutaloAzonosito"
        ,"beutaloQR","beutaloTipus","beutaloIntezmenyTipus"
        ,"kiallitasDatuma","ervenyessegDatuma"
        ,"surgossegiBeutalo","papirAlapu"
        ,"hibasPaciensAdatok","rogzitesIdeje"
        ,"beutaloAllapot","utolsoAllapotValtozasIdeje"};

                // Called with the names that the loop reads from each row.
                Helper.addColumn(ref _dt, colNames);

                // One multi-row INSERT is built: kapcs comes first, then the result fields, and
                // the order must match _values position by position.
                _cmd.CommandText = "INSERT INTO eeBeu (kapcs, id , integrationId , nem , firstName, lastName, TAJ, IDTipus, IDErtek, city, street, ZIP, 1_firstName, 1_lastName, szuletesiDatum, betegErtesites, 2_firstName, 2_lastName, stampNo, orvosErtesites, beutaloOka, utazasiKoltsegTeritesTipus, beutaloNaploSorszam, korelozmeny, beutaloDiagnozis, beutaloDiagnozisLeiras, beutaloSzoveg, konziliumKerdes, teruletiEllatasiKotelezettsegFennal, OENO, keresoKeptelensegMiattSoronKivul, tappenzesNaploszam, utazasiUtalvanySzama, intezmenykod, intezmenyMegnevezes, szervezetiEgysegKod, szervezetiEgysegMegnevezes, finanszirozasiKod, 1_intezmenykod, 1_intezmenyMegnevezes, 1_szervezetiEgysegKod, 1_szervezetiEgysegMegnevezes, 1_finanszirozasiKod, beutaloAzonosito, beutaloQR, beutaloTipus, beutaloIntezmenyTipus, kiallitasDatuma, ervenyessegDatuma, surgossegiBeutalo, papirAlapu, hibasPaciensAdatok, rogzitesIdeje, beutaloAllapot, utolsoAllapotValtozasIdeje ) VALUES ";

                // i counts the rows appended. It decides where commas go, keeps parameter names
                // unique, and shows whether anything needs to be executed.
                int i = 0;
                foreach (DataRow _r in _dt.Rows)
                {
                    // Dates keep only the day part. A value that Convert.ToDateTime cannot parse
                    // throws, and the catch reports "ER-" with eeBeu already emptied.
                    string _szulDat = Convert.ToDateTime(_r["szuletesiDatum"]).ToString("yyyy-MM-dd");
                    // Only the exact string "false" maps to "0"; "true", "", "False" or anything
                    // else map to "1". The same rule applies to each flag below.
                    string _bErtesites = _r["betegErtesites"].ToString() == "false" ? "0" : "1";
                    string _oErtesites = _r["orvosErtesites"].ToString() == "false" ? "0" : "1";
                    string _tEKK = _r["teruletiEllatasiKotelezettsegFennal"].ToString() == "false" ? "0" : "1";
                    string _keresokep = _r["keresoKeptelensegMiattSoronKivul"].ToString() == "false" ? "0" : "1";
                    string _kidat = Convert.ToDateTime(_r["kiallitasDatuma"]).ToString("yyyy-MM-dd");
                    string _ervdat = Convert.ToDateTime(_r["ervenytessegDatuma"]).ToString("yyyy-MM-dd");
                    string _surgossegi = _r["surgossegiBeutalo"].ToString() == "false" ? "0" : "1";
                    string _papiralapu = _r["papirAlapu"].ToString() == "false" ? "0" : "1";
                    string _hibasPaciens = _r["hibasPaciensAdatok"].ToString() == "false" ? "0" : "1";
                    // The two timestamps keep time to the second, unlike the date-only fields.
                    string _rdat = Convert.ToDateTime(_r["rogzitesIdeje"]).ToString("yyyy-MM-dd HH:mm:ss");
                    string _udat = Convert.ToDateTime(_r["utolsoAllapotValtozasIdeje"]).ToString("yyyy-MM-dd HH:mm:ss");
                    string _kor = _r["korelozmeny"].ToString();
                    // korelozmeny is cut to its first 100 characters, so a 130-character text
                    // keeps characters 0–99.
                    if (_kor.Length > 100) _kor = _kor.Substring(0, 100);

                    // A comma separates row tuples, so it goes before every tuple except the
                    // first.
                    if (i != 0) _cmd.CommandText += ", ";

                    // Values are passed as parameters rather than concatenated into the SQL. Their
                    // order must equal the INSERT column order, kapcs included.
                    string[] _values = {
                        _kapcs,
                        _r["id"].ToString(),
                        _r["integrationId"].ToString(),
                        _r["nem"].ToString(),
                        _r["firstName"].ToString(),
                        _r["lastName"].ToString(),
                        _r["TAJ"].ToString(),
                        _r["IDTipus"].ToString(),
                        _r["IDErtek"].ToString(),
                        _r["city"].ToString(),
                        _r["street"].ToString(),
                        _r["ZIP"].ToString(),
                        _r["1_firstName"].ToString(),
                        _r["1_lastName"].ToString(),
                        _szulDat,
                        _bErtesites,
                        _r["2_firstName"].ToString(),
                        _r["2_lastName"].ToString(),
                        _r["stampNo"].ToString(),
                        _oErtesites,
                        _r["beutaloOka"].ToString(),
                        _r["utazasiKoltsegTeritesTipus"].ToString(),
                        _r["beutaloNaploSorszam"].ToString(),
                        _kor,
                        _r["beutaloDiagnozis"].ToString(),
                        _r["beutaloDiagnozisLeiras"].ToString(),
                        _r["beutaloSzoveg"].ToString(),
                        _r["konziliumKerdes"].ToString(),
                        _tEKK,
                        _r["OENO"].ToString(),
                        _keresokep,
                        _r["tappenzesNaploszam"].ToString(),
                        _r["utazasiUtalvanySzama"].ToString(),
                        _r["intezmenykod"].ToString(),
                        _r["intezmenyMegnevezes"].ToString(),
                        _r["szervezetiEgysegKod"].ToString(),
                        _r["szervezetiEgysegMegnevezes"].ToString(),
                        _r["finanszirozasiKod"].ToString(),
                        _r["1_intezmenykod"].ToString(),
                        _r["1_intezmenyMegnevezes"].ToString(),
                        _r["1_szervezetiEgysegKod"].ToString(),
                        _r["1_szervezetiEgysegMegnevezes"].ToString(),
                        _r["1_finanszirozasiKod"].ToString(),
                        _r["beutaloAzonosito"].ToString(),
                        _r["beutaloQR"].ToString(),
                        _r["beutaloTipus"].ToString(),
                        _r["beutaloIntezmenyTipus"].ToString(),
                        _kidat,
                        _ervdat,
                        _surgossegi,
                        _papiralapu,
                        _hibasPaciens,
                        _rdat,
                        _r["beutaloAllapot"].ToString(),
                        _udat };

                    string[] _pNames = new string[_values.Length];
                    for (int j = 0; j < _values.Length; j++)
                    {
                        // Names combine the row and column index: row 2, column 5 gives "@p2_5".
                        // This keeps every name unique across the single statement.
                        _pNames[j] = "@p" + i + "_" + j;
                        _cmd.Parameters.AddWithValue(_pNames[j], _values[j]);
                    }

                    // Appends this row's tuple, for example "( @p0_0, @p0_1, ... )".
                    _cmd.CommandText += "( " + string.Join(", ", _pNames) + ")";

                    i++;
                }

                // With an empty result table there is nothing to insert, and eeBeu stays empty.
                if (i != 0) _cmd.ExecuteNonQuery();

                // Closing and nulling here lets the finally block skip the connection.
                _mc.Close();
                _mc = null;
                _cmd = null;

                // An empty text is the success signal for this action.
                cdHandler.sendCdMessage(_wtitle, CommThreadActionEnum.cte_eeBeuEsztSearch, "");

            }
            catch (System.Exception e)
            {
                errorLog.writeError(funcName, e.Message, e);
                // The wTitle read in the try block is out of scope here, so it is read again from
                // msg.
                string _wtitle = getStringParam(msg, "wTitle");
                cdHandler.sendCdMessage(_wtitle, CommThreadActionEnum.cte_eeBeuEsztSearch, "ER-" + e.Message);
            }
            finally
            {
                // Runs on every path, including the early returns, and closes whichever of mc1 or
                // mc4 is still held.
                if (_mc != null && _mc.mc != null) _mc.Close();
            }
        }

        /// <summary>
        /// Uploads one cytbeu referral row using data joined from users, rendelo, intezet, karton
        /// and eset. On success it stores the returned id in cytbeu.eeid, marks the row uploaded,
        /// sets eset.platancyto to 1 and sends "OK-". The endpoint key, the log name and the
        /// applicationFunction value are all "BEU_updateeBeutalo".
        /// </summary>
        public static void UpdateReferral(string msg)
        {
            string funcName = "BEU_updateeBeutalo";

            // The connection is opened before the try. If it is inactive, the method returns after
            // logging, and the window is sent no message.
            myConn _mc = new myConn("mc1", true);
            if (!_mc.active)
            {
                errorLog.writeError(funcName, _mc.errorString);
                return;
            }
            MySqlCommand _cmd = new MySqlCommand();
            _cmd.Connection = _mc.mc;

            try
            {
                string _wtitle = getStringParam(msg, "wTitle");
                string _samlId = getStringParam(msg, "samlId");
                string _useraz = getStringParam(msg, "users_az");
                string _rendeloAz = getStringParam(msg, "r_az");
                string _cytbeuaz = getStringParam(msg, "cytbeu_az");

                // Each lookup takes Rows[0], so a missing users, rendelo, cytbeu, karton or eset
                // row throws and is reported as "ER-".
                getMyData _getMyData = new getMyData("SELECT * FROM users WHERE az='" + MySqlHelper.EscapeString(_useraz) + "'", _mc.mc);

                DataRow _dru = _getMyData.dt.Rows[0];

                _getMyData = new getMyData("SELECT * FROM rendelo WHERE az='" + MySqlHelper.EscapeString(_rendeloAz) + "'", _mc.mc);
                DataRow _drr = _getMyData.dt.Rows[0];

                // Only the first intezet row is used, for its name fallback.
                _getMyData = new getMyData("SELECT * FROM intezet", _mc.mc);

                DataRow _dri = _getMyData.dt.Rows[0];

                _getMyData = new getMyData("SELECT * FROM cytbeu WHERE az='" + MySqlHelper.EscapeString(_cytbeuaz) + "'", _mc.mc);

                DataRow _drb = _getMyData.dt.Rows[0];

                // The karton and eset rows are found through the link columns kapcs_kart and
                // esetkapcs of the cytbeu row.
                _getMyData = new getMyData("SELECT * FROM karton WHERE az='" + _drb["kapcs_kart"].ToString() + "'", _mc.mc);

                DataRow _drk = _getMyData.dt.Rows[0];

                _getMyData = new getMyData("SELECT AZ, naplo FROM eset WHERE az='" + _drb["esetkapcs"].ToString() + "'", _mc.mc);

                DataRow _dre = _getMyData.dt.Rows[0];

                // The user's eeUser value fills all three header user fields.
                string _vuserId = _dru["eeUser"].ToString();
                string _vuserName = _dru["eeUser"].ToString();
                string _vclientUserId = _dru["eeUser"].ToString();

                // An empty rendelo service name falls back to the intezet name. The same rule is
                // applied again for intezmenyMegnevezes below.
                string _vorganizationName = _drr["szolg_nev"].ToString();
                if (_vorganizationName == "") _vorganizationName = _dri["Int_nev"].ToString();

                eesztRequest _eesztRequest = null;
                samls _samls = null;

                // int.Parse throws FormatException for a non-numeric samlId. Here the session is
                // looked up once and its SAML assertion and certificate are reused.
                _samls = vars.findSaml(int.Parse(_samlId));
                _eesztRequest = new eesztRequest("BEU_updateeBeutalo", Helper.geturi("BEU_updateeBeutalo"), _samls.saml, 10000, _samls.privateCert, -1);
                _eesztRequest.kapcs = _cytbeuaz;
                _eesztRequest.tablename = "cytbeu";

                string _messageHeaderV1NS = "http://eeszt.gov.hu/ns/common/ws/messageHeaderTypes/v1";

                _eesztRequest.logging_add("v12");
                XMLHelper.setInnerNs(_eesztRequest.req, "userId", _vuserId, _messageHeaderV1NS);
                XMLHelper.setInnerNs(_eesztRequest.req, "userName", _vuserName, _messageHeaderV1NS);
                XMLHelper.setInnerNs(_eesztRequest.req, "clientUserId", _vclientUserId, _messageHeaderV1NS);
                XMLHelper.setInnerNs(_eesztRequest.req, "applicationId", vars.applicationId, _messageHeaderV1NS, 1);
                XMLHelper.setInnerNs(_eesztRequest.req, "applicationName", vars.applicationName, _messageHeaderV1NS, 1);
                XMLHelper.setInnerNs(_eesztRequest.req, "applicationFunction", funcName, _messageHeaderV1NS, 1);
                // Header organization data comes from the rendelo row: euszolgaz is the id, and
                // R_azon and R_neve are the unit.
                XMLHelper.setInnerNs(_eesztRequest.req, "organizationId", _drr["euszolgaz"].ToString(), _messageHeaderV1NS, 1);
                XMLHelper.setInnerNs(_eesztRequest.req, "organizationName", _vorganizationName, _messageHeaderV1NS, 1);
                XMLHelper.setInnerNs(_eesztRequest.req, "organizationUnitId", _drr["R_azon"].ToString(), _messageHeaderV1NS, 1);
                XMLHelper.setInnerNs(_eesztRequest.req, "organizationUnitName", _drr["R_neve"].ToString(), _messageHeaderV1NS, 1);

                _eesztRequest.node = "v13:businessObjectIdentification";
                _eesztRequest.tag_prefix = "v13";
                // eeintegrationId of the cytbeu row identifies the business object being sent.
                _eesztRequest.req_param_add("integrationId", _drb["eeintegrationId"].ToString(), 1);

                _eesztRequest.node = "businessContent, beteg";
                _eesztRequest.tag_prefix = "";
                // A neme value of "True" sends "F"; any other value, including empty, sends "N".
                if (_drk["neme"].ToString() == "True") _eesztRequest.req_param_add("nem", "F", 1);
                else _eesztRequest.req_param_add("nem", "N", 1);
                string _full = _drk["nev"].ToString().Trim();
                // divideName takes the trimmed full name by reference. Its return value is sent as
                // firstName, and whatever it leaves in _full is sent as lastName. The same split
                // is applied to the mother's and the doctor's names.
                string _first = Helper.divideName(ref _full);
                _eesztRequest.node = "businessContent, beteg, nev";
                _eesztRequest.tag_prefix = "";
                _eesztRequest.req_param_add("firstName", _first, 1);
                _eesztRequest.req_param_add("lastName", _full, 1);

                _eesztRequest.node = "businessContent, beteg";
                _eesztRequest.tag_prefix = "";
                string eutaj = _drk["TAJ"].ToString();
                string eutype = _drk["AZ_TIP"].ToString();
                // The value from the first assignment is replaced in both branches: type "1" sends
                // TAJ, and any other type sends the trimmed EU column. TAJ is added as its own
                // element only for type "1".
                if (eutype == "1") eutaj = _drk["TAJ"].ToString(); else eutaj = _drk["EU"].ToString().Trim();
                if (eutype == "1") _eesztRequest.req_param_add("TAJ", _drk["TAJ"].ToString(), 1);
                _eesztRequest.node = "businessContent, beteg, betegID";
                _eesztRequest.tag_prefix = "";
                _eesztRequest.req_param_add("IDTipus", eutype, 1);
                _eesztRequest.req_param_add("IDErtek", eutaj, 1);

                _eesztRequest.node = "businessContent, beteg, cim";
                _eesztRequest.tag_prefix = "";
                string utca = _drk["utca"].ToString();
                // The house number is appended after a space only when it is non-empty, so "Kert
                // u." with "5" becomes "Kert u. 5".
                if (_drk["hsz"].ToString() != "") utca = utca + " " + _drk["hsz"].ToString();

                _eesztRequest.req_param_add("city", _drk["hely"].ToString().Trim(), 1);
                // country is always sent as a single space.
                _eesztRequest.req_param_add("country", " ", 1);
                _eesztRequest.req_param_add("street", utca.Trim(), 1);
                _eesztRequest.req_param_add("ZIP", _drk["irsz"].ToString().Trim(), 1);

                _full = _drk["anyja"].ToString().Trim();
                _first = Helper.divideName(ref _full);
                _eesztRequest.node = "businessContent, beteg, anyjaNeve";
                _eesztRequest.tag_prefix = "";
                _eesztRequest.req_param_add("firstName", _first, 1);
                _eesztRequest.req_param_add("lastName", _full, 1);

                _eesztRequest.node = "businessContent, beteg";
                _eesztRequest.tag_prefix = "";
                // The direct cast throws InvalidCastException if the birth date column holds
                // DBNull.
                _eesztRequest.req_param_add("szuletesiDatum", ((DateTime)_drk["szül"]).ToString("yyyy-MM-dd"), 1);

                _full = _dru["Orvos_neve"].ToString();
                _first = Helper.divideName(ref _full);

                _eesztRequest.node = "businessContent, beutaloOrvos";
                _eesztRequest.tag_prefix = "";
                _eesztRequest.req_param_add("firstName", _first, 1);
                _eesztRequest.req_param_add("lastName", _full, 1);
                _eesztRequest.req_param_add("stampNo", _dru["pecset"].ToString(), 1);

                _eesztRequest.node = "businessContent, szakmaiAdatok";
                _eesztRequest.tag_prefix = "";
                // The eset naplo value is parsed as an int and zero-padded to eight digits, so
                // 1234 becomes "00001234". Longer numbers keep all their digits, and non-numeric
                // text throws FormatException.
                _eesztRequest.req_param_add("beutaloNaploSorszam", int.Parse(_dre["naplo"].ToString()).ToString("D8"), 1);
                _eesztRequest.req_param_add("beutaloDiagnozis", _drb["bno"].ToString(), 1);
                _eesztRequest.req_param_add("beutaloDiagnozisLeiras", _drb["diag"].ToString(), 1);
                _eesztRequest.req_param_add("beutaloSzoveg", _drb["msg"].ToString(), 1);

                _eesztRequest.node = "businessContent, beutaloIntezmeny";
                _eesztRequest.tag_prefix = "";
                // Same derivation as the search handler: six characters from index 1 of euszolgaz,
                // and a shorter value throws.
                _eesztRequest.req_param_add("intezmenyKod", _drr["euszolgaz"].ToString().Substring(1, 6), 1);
                if (_drr["szolg_nev"].ToString() == "") _eesztRequest.req_param_add("intezmenyMegnevezes", _dri["Int_nev"].ToString(), 1);
                else _eesztRequest.req_param_add("intezmenyMegnevezes", _drr["szolg_nev"].ToString(), 1);
                _eesztRequest.req_param_add("szervezetiEgysegKod", _drr["R_azon"].ToString(), 1);
                _eesztRequest.req_param_add("szervezetiEgysegMegnevezes", _drr["R_neve"].ToString(), 1);
                // finanszirozasiKod repeats the unit id R_azon.
                _eesztRequest.req_param_add("finanszirozasiKod", _drr["R_azon"].ToString(), 1);

                _eesztRequest.node = "businessContent";
                _eesztRequest.tag_prefix = "";
                _eesztRequest.req_param_add("kiallitasDatuma", ((DateTime)_drb["datum"]).ToString("yyyy-MM-dd"), 1);
                // Validity runs 90 calendar days from the cytbeu datum, and AddDays handles month
                // and year boundaries.
                _eesztRequest.req_param_add("ervenytessegDatuma", ((DateTime)_drb["datum"]).AddDays(90).ToString("yyyy-MM-dd"), 1);

                // Registers "id" under EESZTID as the value that is read back from the response as
                // res_param[0].
                _eesztRequest.node = "EESZTID";
                _eesztRequest.tag_prefix = "";

                _eesztRequest.res_param_add("id", 1);

                if (!_eesztRequest.request())
                {
                    errorLog.writeError(funcName, _eesztRequest.errorMessage);
                    throw new System.ArgumentException(_eesztRequest.errorMessage);
                }

                // Reuses the same connection for both local updates after the remote call has
                // succeeded.
                _cmd.Connection = _mc.mc;

                // Stores the remote id and sets eeuploaded to true for this cytbeu row.
                _cmd.CommandText = "UPDATE cytbeu SET eeid =@eeid, eeuploaded=true  WHERE az=@az";
                _cmd.Parameters.AddWithValue("@eeid", _eesztRequest.res_param[0].Value);
                _cmd.Parameters.AddWithValue("@az", _cytbeuaz);
                _cmd.ExecuteNonQuery();

                _cmd.Connection = _mc.mc;
                // Clearing the parameters lets the next statement add @az again; the old @eeid and
                // @az values are not carried over.
                _cmd.Parameters.Clear();

                // platancyto is set to 1 here, and the delete handler sets it back to 0.
                _cmd.CommandText = "UPDATE eset SET platancyto =1  WHERE az=@az";
                _cmd.Parameters.AddWithValue("@az", _drb["esetkapcs"].ToString());
                _cmd.ExecuteNonQuery();

                // With the connection closed and nulled here, the catch will not try to close it
                // again.
                _mc.Close();
                _mc = null;
                _cmd = null;

                // "OK-" is the success text for the upload action.
                cdHandler.sendCdMessage(_wtitle, CommThreadActionEnum.cte_eeBeuEsztUplo, "OK-");

            }
            catch (System.Exception e)
            {
                errorLog.writeError(funcName, e.Message, e);
                string _wtitle = getStringParam(msg, "wTitle");
                cdHandler.sendCdMessage(_wtitle, CommThreadActionEnum.cte_eeBeuEsztUplo, "ER-" + e.Message);
                // There is no finally block, so on failure the connection is closed only here.
                if (_mc != null && _mc.mc != null) _mc.Close();
                _mc = null;
                _cmd = null;
            }
        }

        /// <summary>
        /// Withdraws the remote record referenced by cytbeu.eeid, sending a fixed reason text. Only
        /// after the remote call succeeds does it reset eset.platancyto to 0 and delete the cytbeu
        /// row, then send "OK-". The header is filled the same way as in UpdateReferral.
        /// </summary>
        public static void BEU_deleteeBeutalo(string msg)
        {
            string funcName = "BEU_deleteeBeutalo";

            // As in the update handler, an inactive connection ends the method after logging,
            // without a window message.
            myConn _mc = new myConn("mc1", true);
            if (!_mc.active)
            {
                errorLog.writeError(funcName, _mc.errorString);
                return;
            }
            MySqlCommand _cmd = new MySqlCommand();
            _cmd.Connection = _mc.mc;
            try
            {
                string _wtitle = getStringParam(msg, "wTitle");
                string _samlId = getStringParam(msg, "samlId");
                string _useraz = getStringParam(msg, "users_az");
                string _cytbeuaz = getStringParam(msg, "cytbeu_az");
                string _rendeloAz = getStringParam(msg, "r_az");

                // Unlike the update handler, only users, rendelo, intezet and cytbeu are read. The
                // karton and eset rows are not needed to delete.
                getMyData _getMyData = new getMyData("SELECT * FROM users WHERE az='" + MySqlHelper.EscapeString(_useraz) + "'", _mc.mc);

                DataRow _dru = _getMyData.dt.Rows[0];

                _getMyData = new getMyData("SELECT * FROM rendelo WHERE az='" + MySqlHelper.EscapeString(_rendeloAz) + "'", _mc.mc);
                DataRow _drr = _getMyData.dt.Rows[0];

                _getMyData = new getMyData("SELECT * FROM intezet", _mc.mc);

                DataRow _dri = _getMyData.dt.Rows[0];

                _getMyData = new getMyData("SELECT * FROM cytbeu WHERE az='" + MySqlHelper.EscapeString(_cytbeuaz) + "'", _mc.mc);

                DataRow _drb = _getMyData.dt.Rows[0];

                string _vuserId = _dru["eeUser"].ToString();
                string _vuserName = _dru["eeUser"].ToString();
                string _vclientUserId = _dru["eeUser"].ToString();

                string _vorganizationName = _drr["szolg_nev"].ToString();
                if (_vorganizationName == "") _vorganizationName = _dri["Int_nev"].ToString();

                eesztRequest _eesztRequest = null;
                samls _samls = null;

                // The session for samlId supplies both the SAML assertion and the certificate; a
                // non-numeric samlId throws FormatException.
                _samls = vars.findSaml(int.Parse(_samlId));
                _eesztRequest = new eesztRequest("BEU_deleteeBeutalo", Helper.geturi("BEU_deleteeBeutalo"), _samls.saml, 10000, _samls.privateCert, -1);
                _eesztRequest.kapcs = _cytbeuaz;
                _eesztRequest.tablename = "cytbeu";

                string _messageHeaderV1NS = "http://eeszt.gov.hu/ns/common/ws/messageHeaderTypes/v1";

                _eesztRequest.logging_add("v12");
                XMLHelper.setInnerNs(_eesztRequest.req, "userId", _vuserId, _messageHeaderV1NS);
                XMLHelper.setInnerNs(_eesztRequest.req, "userName", _vuserName, _messageHeaderV1NS);
                XMLHelper.setInnerNs(_eesztRequest.req, "clientUserId", _vclientUserId, _messageHeaderV1NS);
                XMLHelper.setInnerNs(_eesztRequest.req, "applicationId", vars.applicationId, _messageHeaderV1NS, 1);
                XMLHelper.setInnerNs(_eesztRequest.req, "applicationName", vars.applicationName, _messageHeaderV1NS, 1);
                XMLHelper.setInnerNs(_eesztRequest.req, "applicationFunction", funcName, _messageHeaderV1NS, 1);
                XMLHelper.setInnerNs(_eesztRequest.req, "organizationId", _drr["euszolgaz"].ToString(), _messageHeaderV1NS, 1);
                XMLHelper.setInnerNs(_eesztRequest.req, "organizationName", _vorganizationName, _messageHeaderV1NS, 1);
                XMLHelper.setInnerNs(_eesztRequest.req, "organizationUnitId", _drr["R_azon"].ToString(), _messageHeaderV1NS, 1);
                XMLHelper.setInnerNs(_eesztRequest.req, "organizationUnitName", _drr["R_neve"].ToString(), _messageHeaderV1NS, 1);

                // The cytbeu.eeid stored by the upload handler identifies the record to remove.
                _eesztRequest.node = "v1:eBeutaloID";
                _eesztRequest.tag_prefix = "v13";
                _eesztRequest.req_param_add("id", _drb["eeid"].ToString(), 1);

                _eesztRequest.node = "v1:businessMessageContent";
                _eesztRequest.tag_prefix = "v1";

                // Every deletion sends this same literal reason.
                _eesztRequest.req_param_add("torlesOka", "Hibás adat", 1);

                // On failure nothing local has been changed yet, because both database statements
                // come after this check.
                if (!_eesztRequest.request())
                {
                    errorLog.writeError(funcName, _eesztRequest.errorMessage);
                    throw new System.ArgumentException(_eesztRequest.errorMessage);
                }

                _cmd.Connection = _mc.mc;

                // The eset flag is reset before the referral row is deleted, because the esetkapcs
                // value is taken from the already loaded cytbeu row.
                _cmd.CommandText = "UPDATE eset SET platancyto =0  WHERE az=@az";
                _cmd.Parameters.AddWithValue("@az", _drb["esetkapcs"].ToString());
                _cmd.ExecuteNonQuery();

                _cmd.Connection = _mc.mc;
                // Cleared so that @az can be added again with the cytbeu key.
                _cmd.Parameters.Clear();

                // Removes the local referral row for good, so a later upload would need a new row.
                _cmd.CommandText = "DELETE FROM cytbeu  WHERE az=@az";
                _cmd.Parameters.AddWithValue("@az", _cytbeuaz);
                _cmd.ExecuteNonQuery();


                // Nulling after the close keeps the catch from closing the connection a second
                // time.
                _mc.Close();
                _mc = null;
                _cmd = null;

                // "OK-" is the success text for the delete action.
                cdHandler.sendCdMessage(_wtitle, CommThreadActionEnum.cte_eeBeuEsztDele, "OK-");

            }
            catch (System.Exception e)
            {
                errorLog.writeError(funcName, e.Message, e);
                string _wtitle = getStringParam(msg, "wTitle");
                cdHandler.sendCdMessage(_wtitle, CommThreadActionEnum.cte_eeBeuEsztDele, "ER-" + e.Message);
                // There is no finally block, so on failure the connection is closed only here.
                if (_mc != null && _mc.mc != null) _mc.Close();
                _mc = null;
                _cmd = null;
            }
        }


    }
}
