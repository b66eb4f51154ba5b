/*
 * Builds an EESZT prescription-submission request from one stored elozo record, sends it, and
 * writes the outcome back to that same record. REC_addPrescription reads its inputs from the
 * message string. When the gyse flag is "1" it hands off to GYSE_prescriptionCreate; otherwise it
 * loads the patient, case and elozo data with one joined query. It fills the request by setting
 * req.node and req.tag_prefix before each group of req_param_add calls, so the order of those
 * assignments decides where each field goes. On success it stores the returned identifiers,
 * version, transaction id and processing time in elozo; on any exception it reports the error and
 * stores a shortened message in elozo.eeUpMessage instead.
 */
using eeszt;
using System;
using System.Data;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace lorrotro
{
    public static partial class eesztCommandThread
    {
        /// <summary>
        /// Takes one message string carrying named parameters and returns nothing. Every outcome is
        /// either written to the elozo row whose IND equals elozo_az or, on failure, reported
        /// through sendError and errorLog.
        /// </summary>
        public static void REC_addPrescription(string msg)
        {
            string event_type = "REC_addPrescription";
            string elozoaz = getStringParam(msg, "elozo_az");
            string win_title = getStringParam(msg, "wTitle");
            string samlId = getStringParam(msg, "samlId");
            string users_az = getStringParam(msg, "users_az");
            string rendelo_az = getStringParam(msg, "rendelo_az");
            // The gyse check runs before any database connection is opened. A message with gyse
            // equal to "1" is therefore handled entirely by GYSE_prescriptionCreate, and none of
            // the code below runs for it.
            if (getStringParam(msg, "gyse") == "1") { GYSE_prescriptionCreate(msg); return; }

            string user = getStringParam(msg, "eeUser"); //eeszt belépő
            string pecset = getStringParam(msg, "pecset"); //orvos eüdoc azonosító
            string orvosneve = getStringParam(msg, "orvosNeve"); //orvos neve;
            string org = getStringParam(msg, "euszolgaz"); //szolgáltató:EÜ-chip azonosító
            string orgu = getStringParam(msg, "r_azon"); //telephely azonosító
            string orgnev = getStringParam(msg, "r_neve"); //szolgáltató neve
            string orgcim = getStringParam(msg, "r_cim"); //szolgáltató címe
            string orgtelefonszam = getStringParam(msg, "r_tel"); //szolgálatató telefonszáma
            string subsystem = getStringParam(msg, "subSystem"); //Radam,Dent, ...

            string javpecset = "";
            // hany holds how many prescriptions the call covers. It stays 1 unless the elozo row's
            // multiPrescription column parses to a larger number.
            Int32 hany = 1;
            getMyData query;
            // conn starts as null so the catch block can tell whether a connection was ever
            // assigned before it tries to close one.
            myConn conn = null;
            eesztRequest req;
            string integrId = "";
            try
            {
                // If the connection cannot be opened, the error is logged and the method returns
                // without reaching the catch block, so nothing is written back to elozo.
                conn = new myConn("mc1");
                if (!conn.active)
                {
                    errorLog.writeError(event_type, conn.errorString);
                    return;
                }
                // The check rejects any elozo_az that does not parse as a long before that value
                // is joined into the query text below. The thrown message then reaches the outer
                // catch.
                if (!long.TryParse(elozoaz, out _)) throw new Exception("Érvénytelen előzmény azonosító");
                // The query joins karton, eset and elozo on their kapcs links, and every later
                // field lookup reads from its first row. If no row matches, Rows[0] throws and the
                // outer catch records the error.
                query = new getMyData("SELECT elozo.kapcs as esetaz, karton.*, eset.*, elozo.* FROM karton, eset, elozo WHERE karton.az=eset.kapcs AND eset.az=elozo.kapcs AND elozo.IND=" + elozoaz, conn.mc);
                DataRow dr0 = query.dt.Rows[0];
                string eaz = dr0["esetaz"].ToString(); //eset azonosító

                //csoport azonosító ezek szerint működjön
                //ha az előző assz második vagy többedik elemére hív recepteket akkor a csoport id-je alapján hívja
                //egyébként üres karaktersorozattal
                query = new getMyData("SELECT eeCsoportId FROM elozo WHERE kapcs=" + eaz + " AND IND<>" + elozoaz + " AND eeCsoportId is not null AND eeCsoportId<>'' LIMIT 1", conn.mc);
                // The group id is taken from another elozo row of the same case, one that is not
                // this row and whose eeCsoportId is not empty. If there is no such row, the empty
                // string is sent as csoportId.
                string eeCsoport = "";
                if (query.dt.Rows.Count > 0)
                {
                    eeCsoport = query.dt.Rows[0]["eeCsoportId"].ToString(); //eeszt csoportazonosító
                }
                DateTime d;
                // The integration id joins the organization, the subsystem, "REC" and the elozo
                // IND padded to 13 digits. For example, IND 42 becomes "0000000000042". This base
                // value is what gets stored in elozo.integrationId at the end.
                integrId = org + "_" + subsystem + "_REC_" + int.Parse(dr0["ind"].ToString()).ToString("D13");
                try
                {
                    // A null, empty or non-numeric multiPrescription value makes int.Parse throw.
                    // The catch then falls back to a single prescription.
                    hany = int.Parse(dr0["multiPrescription"].ToString()); //több receptre hívunk? 
                }
                catch (Exception) { hany = 1; }
                if (hany > 1)
                {
                    // For multiple prescriptions, the request name gets the count appended, for
                    // example "REC_multiAddPrescription3" for three, while the URI is looked up by
                    // the base name. receptekSzama is added under businessMessageContent before
                    // the node is reset below.
                    req = new eesztRequest("REC_multiAddPrescription" + hany.ToString(), Helper.geturi("REC_multiAddPrescription"), vars.findSaml(Int32.Parse(samlId)).saml, 15000, vars.findSaml(Int32.Parse(samlId)).privateCert);
                    req.node = "v1:businessMessageContent";
                    req.tag_prefix = "v1";
                    req.req_param_add("receptekSzama", hany.ToString(), 1);
                }
                else req = new eesztRequest(event_type, Helper.geturi(event_type), vars.findSaml(Int32.Parse(samlId)).saml, 15000, vars.findSaml(Int32.Parse(samlId)).privateCert);
                // kapcs and tablename tie the request to this elozo row.
                req.kapcs = elozoaz;
                req.tablename = "elozo"; //azért nem a dót alapértelmezett mert ort vagy más is készülhet
                // node and tag_prefix are cleared before logging_add so that call does not run
                // with the node and prefix left by the multi-prescription branch.
                req.node = "";
                req.tag_prefix = "";
                req.logging_add("v12");
                //v11:businessMessageHeader
                req.node = "v11:businessMessageHeader, v12:initiator";
                req.tag_prefix = "v12";
                req.req_param_add("userId", user, 1);
                req.req_param_add("userName", user, 1);
                req.req_param_add("clientUserId", user, 1);
                req.req_param_add("applicationId", vars.applicationId, 1);
                req.req_param_add("applicationName", vars.applicationName, 1);
                req.req_param_add("applicationFunction", event_type, 1);
                req.req_param_add("organizationId", org, 1); //EÜ chip azon, euszolgáltatóazonosító
                req.req_param_add("organizationName", org, 1); //szolgáltató neve
                req.req_param_add("organizationUnitId", orgu, 1); //részleg azonosító
                req.req_param_add("organizationUnitName", orgu, 1); //részleg neve
                //önmaga
                req.node = "v11:businessMessageHeader, v12:representedUser";
                req.tag_prefix = "v12";
                req.req_param_add("userId", user, 1); //ee belépő
                req.req_param_add("userName", user, 1); //ee belépő
                req.req_param_add("clientUserId", user, 1); //ee belépő

                //v1:businessMessageContent
                req.node = "v1:businessMessageContent";
                req.tag_prefix = "v1";
                req.req_param_add("csoportId", eeCsoport, 1); //ha másodikat küldök el akkor a csoportid, ha kötegelt a köteg id-je ha sima akkor a blank

                // The loop runs once, with x equal to 0. nodename and nodenumber select which
                // v1:recept element receives the fields added inside it.
                for (int x = 0; x < 1; x++)
                {
                    req.nodename = "v1:recept";
                    req.nodenumber = x;
                    //v1:businessMessageContent, v1:recept, v13:businessObjectIdentification
                    req.node = "v1:businessMessageContent, v1:recept, v13:businessObjectIdentification";
                    req.tag_prefix = "v13";
                    // The integrationId sent in the request is the base id followed by "NORDEBEX"
                    // and the current UTC time as yyMMddHHmmss. Each send therefore carries a new
                    // value, while the stored integrationId keeps only the base part.
                    req.req_param_add("integrationId", integrId + "NORDEBEX" + DateTime.Now.ToUniversalTime().ToString("yyMMddHHmmss"), 1); //egyedi azonosító, integrációs azonosító, fogadvány azonosító

                    //v1:businessMessageContent, v1:recept, v14:businessContent, v14:orvos
                    req.node = "v1:businessMessageContent, v1:recept, v14:businessContent, v14:orvos";
                    req.tag_prefix = "v1";
                    req.req_param_add("feliroOrvosId", pecset, 1); //orvos eügyapi azonosító, receptet felíró orvos azonosítója
                    req.req_param_add("feliroOrvosNeve", orvosneve, 1); //orvos neve

                    //v1:businessMessageContent, v1:recept, v14:businessContent, v14:szolgaltato
                    req.node = "v1:businessMessageContent, v1:recept, v14:businessContent, v14:szolgaltato";
                    req.tag_prefix = "v1";
                    req.req_param_add("szolgaltatoId", orgu, 1); //rendelő, szolgáltató azonosítója
                    req.req_param_add("szolgaltatoNeve", orgnev, 1);
                    req.req_param_add("szolgaltatoCime", orgcim, 1);
                    req.req_param_add("szolgaltatoTelefonszama", orgtelefonszam, 1);
                    req.req_param_add("venyirasiKategoria", "0", 1); //SZTK, védőnő, stb.

                    //v1:businessMessageContent, v1:recept, v14:businessContent, v14:paciens
                    //v15:paciensId
                    req.node = "v1:businessMessageContent, v1:recept, v14:businessContent, v14:paciens, v1:paciensId";
                    req.tag_prefix = "v15";
                    //EÜ token tpíusa
                    req.req_param_add("idType", dr0["az_tip"].ToString(), 1);
                    // When az_tip is "1", the taj column is sent as idValue. Any other value,
                    // including an empty one, sends the eu column.
                    if (dr0["az_tip"].ToString() == "1")
                        //EÜ token értéke, TAJ vagy EÜ id
                        req.req_param_add("idValue", dr0["taj"].ToString(), 1); //taj
                    else
                        req.req_param_add("idValue", dr0["eu"].ToString(), 1); //eu
                    req.node = "v1:businessMessageContent, v1:recept, v14:businessContent, v14:paciens";
                    req.tag_prefix = "v1";
                    req.req_param_add("paciensNeve", dr0["nev"].ToString(), 1);
                    req.node = "v1:businessMessageContent, v1:recept, v14:businessContent, v14:paciens, v1:paciensLakcime";
                    req.tag_prefix = "v1";
                    req.req_param_add("Country", "", 1);
                    req.req_param_add("ZIP", dr0["irsz"].ToString(), 1);
                    req.req_param_add("City", dr0["hely"].ToString(), 1);
                    req.req_param_add("Street", dr0["utca"].ToString(), 1);
                    req.req_param_add("Other", dr0["hsz"].ToString(), 1);
                    req.node = "v1:businessMessageContent, v1:recept, v14:businessContent, v14:paciens";
                    req.tag_prefix = "v1";
                    try
                    {
                        // A null or non-date szül value fails the cast. The failure is replaced
                        // with a patient-specific message that ends the whole request through the
                        // outer catch.
                        d = (DateTime)dr0["szül"];
                        req.req_param_add("paciensSzuletesiIdeje", d.ToString("yyyy-MM-dd"), 1);
                    }
                    catch (Exception) { throw new Exception("Érvénytelen a páciens születési ideje"); }
                    // Only the text "True" in neme maps to "F". Anything else, including null,
                    // maps to "N".
                    if (dr0["neme"].ToString() == "True") req.req_param_add("paciensNeme", "F", 1); else req.req_param_add("paciensNeme", "N", 1);

                    //v1:businessMessageContent, v1:recept, v14:businessContent
                    string jogcim = "";
                    if (dr0["mire"].ToString() == "ALT") jogcim = "1";  //alaptámogatás
                    if (dr0["mire"].ToString() == "002") jogcim = "4";  //közgyógyellátás
                    if (dr0["mire"].ToString() == "003") jogcim = "3";  //gyermekvédelmi támogatás
                    if (dr0["mire"].ToString() == "004") jogcim = "2";  //köztámogatás (egészségkárosultak personája)
                    if (dr0["mire"].ToString() == "005") jogcim = "9";  //alanyi jogon (súlyos beteg) sorstárskártyán támogatott "14;"
                    if (dr0["mire"].ToString() == "001") jogcim = "5";  //térítésköteles
                    if (dr0["mire"].ToString() == "006") jogcim = "2";  //EMMI rendelet alapján, köztámogatás
                    if (dr0["mire"].ToString() == "991") jogcim = "10";  //Magyar Honvédség térítés
                    if (dr0["mire"].ToString() == "011") jogcim = "6";  //egészségbiztosító saját hatáskörben közzétett lista alapján, 100%-ban támogatott
                    if (dr0["mire"].ToString() == "012") jogcim = "7";  //egészségbiztosító saját hatáskörben közzétett lista alapján, legalább részben támogatott

                    // The közgyógy card number and validity are filled only for jogcim 5, 6 or 7.
                    // For example, mire "002" gives jogcim "4", so both fields are sent empty. A
                    // missing or non-date Érv value sends an empty validity instead of failing.
                    if (jogcim == "5" || jogcim == "6" || jogcim == "7") //térítésköteles, valamelyik saját hatásköri lista szerint felírt
                    {
                        req.req_param_add("kozgyogyIgazolvanySzama", dr0["kgy"].ToString(), 1);
                        try { d = (DateTime)dr0["Érv"]; req.req_param_add("kozgyogyIgazolvanyErvenyessege", d.ToString("yyyy-MM-dd"), 1); }
                        catch { req.req_param_add("kozgyogyIgazolvanyErvenyessege", "", 1); }
                    }
                    else
                    {
                        req.req_param_add("kozgyogyIgazolvanySzama", "", 1);
                        req.req_param_add("kozgyogyIgazolvanyErvenyessege", "", 1);
                    }

                    req.req_param_add("allampolgarsag", dr0["allamp"].ToString(), 1);
                    // The insurer is always sent empty.
                    req.req_param_add("biztosito", "", 1); //üresen hagyottam
                    //v1:businessMessageContent, v1:recept, v14:businessContent, v14:veny
                    string suffix = "";
                    // Because x is 0, suffix stays empty and the columns read are "ervkezd" and
                    // "ervveg". A later recept index would read, for example, "ervkezd1".
                    if (x != 0) suffix = x.ToString();
                    string ervkezdColumn = "ervkezd" + suffix;
                    string ervvegColumn = "ervveg" + suffix;
                    req.node = "v1:businessMessageContent, v1:recept, v14:businessContent, v14:veny";
                    req.tag_prefix = "v1";
                    // This cast is not wrapped, so an invalid mikor value reaches the outer catch
                    // with the runtime's own cast message.
                    d = (DateTime)dr0["mikor"];
                    req.req_param_add("venyKiallitasDatuma", d.ToString("yyyy-MM-dd"), 1);
                    try
                    {
                        d = (DateTime)dr0[ervkezdColumn];
                        req.req_param_add("ervenyessegKezdete", d.ToString("yyyy-MM-dd"), 1);
                    }
                    catch (Exception) { throw new Exception("Érvénytelen dátum az ervenyessegKezdete mezőben!"); }
                    try
                    {
                        d = (DateTime)dr0[ervvegColumn];
                        req.req_param_add("ervenyessegVege", d.ToString("yyyy-MM-dd"), 1);
                    }
                    catch (Exception) { throw new Exception("Érvénytelen dátum az ervenyessegVege mezőben!"); }

                    // ismetlodoVeny is added only on the multi-prescription path. The single path
                    // leaves it out.
                    if (hany > 1) req.req_param_add("ismetlodoVeny", "1", 1); //batch hívásnál mindig lesz legalább egy recept ami nem ismétlődő, a többi ismétlődő
                    req.req_param_add("felirasJogcime", jogcim, 1);
                    req.req_param_add("venyTipusa", "1", 1);

                    string eroltetett = "0";
                    // Only the text "True" in eroltetett sends "1"; anything else sends "0".
                    if (dr0["eroltetett"].ToString() == "True") eroltetett = "1";
                    req.req_param_add("eroltetettVenyfeliras", eroltetett, 1);

                    //v1:businessMessageContent, v1:recept, v14:businessContent, v14:ellatasiEsemeny
                    req.node = "v1:businessMessageContent, v1:recept, v14:businessContent, v14:ellatasiEsemeny";
                    req.tag_prefix = "v1";
                    // naplo must be an Int32 for the cast. It is zero-padded to eight digits, so
                    // 1234 is sent as "00001234".
                    req.req_param_add("naploszam", ((Int32)dr0["naplo"]).ToString("00000000"), 1);//8 hosszú legyen
                    req.req_param_add("ellatasiEsemenyDokumentumId", dr0["eeid"].ToString(), 1); //ellátási esemény dokumentum azonosító, amiből jött
                    req.req_param_add("diagnozis", dr0["BNO"].ToString(), 1);
                    req.req_param_add("diagnozisMegnevezese", dr0["diagnozisMegnevezese"].ToString(), 1);

                    //v1:businessMessageContent, v1:recept, v14:businessContent, v14:szakorvosiJavaslat
                    javpecset = dr0["javpecset"].ToString();
                    // An empty javpecset removes the whole szakorvosiJavaslat node from the
                    // request. Otherwise javdatum must hold a valid date, or the cast fails into
                    // the outer catch.
                    if (javpecset == "") req.deleteNode("v1:businessMessageContent, v1:recept, v14:businessContent, v14:szakorvosiJavaslat");
                    else
                    {
                        req.node = "v1:businessMessageContent, v1:recept, v14:businessContent, v14:szakorvosiJavaslat";
                        req.tag_prefix = "v1";
                        req.req_param_add("szakorvosiJavaslatotKiallitoOrvosId", dr0["javpecset"].ToString(), 1);
                        d = (DateTime)dr0["javdatum"];
                        req.req_param_add("szakorvosiJavaslatKiallitasiDatuma", d.ToString("yyyy-MM-dd"), 1);
                    }

                    //v1:businessMessageContent, v1:recept, v14:businessContent, v14:gyogyszer
                    req.node = "v1:businessMessageContent, v1:recept, v14:businessContent, v14:gyogyszer";
                    req.tag_prefix = "v1";
                    req.req_param_add("nemHelyettesitheto", dr0["NH"].ToString(), 1);
                    req.req_param_add("nemHelyettesithetosegIndoklasa", "", 1);
                    //v1:businessMessageContent, v1:recept, v14:businessContent, v14:gyogyszer, v1:termekAdatai
                    req.node = "v1:businessMessageContent, v1:recept, v14:businessContent, v14:gyogyszer, v1:termekAdatai";
                    req.tag_prefix = "v15";
                    // tp is decided by the checks that follow, taken in order, with each later
                    // match overwriting an earlier one. For example, a TTT of 215000000 with
                    // magiszt 1 ends as "5", and any NICHE_ID other than "0" ends as "2". The
                    // Int32 casts fail into the outer catch if TTT or magiszt is null.
                    string tp = "";

                    if ((Int32)dr0["TTT"] > 210000000 && (Int32)dr0["TTT"] < 320000000) tp = "1"; //ttt forgalmi útra hárul: 1
                    if ((Int32)dr0["magiszt"] > 0) tp = "5"; // ha havlt van, akkor mindna magiisztrálist jelent: 5;
                    if ((Int32)dr0["magiszt"] > 0 && dr0["magiszt_text"].ToString() != "") tp = "5"; //nem származék és van feladat
                    if (dr0["kiszer"].ToString() == "gyse" && dr0["cipo"].ToString() == "False") tp = "6"; // gyógyászati segédeszköz 100%
                    if ((Int32)dr0["TTT"] > 410000000 && (Int32)dr0["TTT"] < 420000000) tp = "6"; //ttt eszközök között
                    if (dr0["kiszer"].ToString() == "gyse" && dr0["cipo"].ToString() == "True") tp = "7"; //gyógyászati segédeszköz %-osan támogatott
                    if (dr0["NICHE_ID"].ToString() != "0") tp = "2"; //niche id

                    // If none of the checks match, tp stays empty; termekTipus is then sent empty
                    // and no termekId is added.
                    req.req_param_add("termekTipus", tp, 1);
                    // For tp "2" the niche description is the product name and NICHE_ID is the
                    // product id. For tp "1" and "6" the TTT code is the product id.
                    if (tp == "2") req.req_param_add("termekNev", dr0["NICHE_LEIRAS"].ToString(), 1);
                    else req.req_param_add("termekNev", dr0["nev1"].ToString(), 1);
                    if (tp == "1" || tp == "6") req.req_param_add("termekId", dr0["TTT"].ToString(), 1);
                    if (tp == "2") req.req_param_add("termekId", dr0["NICHE_ID"].ToString(), 1);
                    req.node = "v1:businessMessageContent, v1:recept, v14:businessContent, v14:gyogyszer";
                    req.tag_prefix = "v1";

                    req.req_param_add("hatoanyagNev", dr0["hatoanyag"].ToString(), 1);
                    // Only tp "2" fills the equivalence-group fields, using the niche id and
                    // description. Every other type sends those fields and the strength and INN
                    // fields empty.
                    if (tp == "2")
                    {
                        req.req_param_add("egyenertekusegiCsoportId", dr0["NICHE_ID"].ToString(), 1);
                        req.req_param_add("egyenertekusegiCsoportNeve", dr0["NICHE_LEIRAS"].ToString(), 1);
                    }
                    else
                    {
                        req.req_param_add("hataserosseg", "", 1);
                        req.req_param_add("egyenertekusegiCsoportId", "", 1);
                        req.req_param_add("egyenertekusegiCsoportNeve", "", 1);
                        req.req_param_add("HatoanyagINNkod", "", 1);
                        req.req_param_add("HatoanyagINNnev", "", 1);
                    }
                    // Magistral entries get the fixed name "Egyedi magisztrális" and an empty
                    // kiszereles.
                    if (tp == "5" || tp == "4")
                    {
                        req.req_param_add("magisztralisNev", "Egyedi magisztrális", 1);
                        req.req_param_add("kiszereles", "", 1);
                    }
                    // The device name is taken from nev1 for tp "6" and "7".
                    if (tp == "6" || tp == "7")
                    {
                        req.req_param_add("gyseNev", dr0["nev1"].ToString(), 1);
                    }
                    // For tp "1" and "2", the kiszer column supplies kiszereles.
                    if (tp == "1" || tp == "2" || tp == "3")
                        req.req_param_add("kiszereles", dr0["kiszer"].ToString(), 1);

                    int db;
                    // A quantity of "0" or empty is sent as 1. For tp "2" the quantity is
                    // multiplied by KISZ_MENNY, so menny "3" with KISZ_MENNY "30" sends 90, and
                    // the unit becomes "tabletta".
                    if (dr0["menny"].ToString() == "0" || dr0["menny"].ToString() == "") db = 1;
                    else db = Int32.Parse(dr0["menny"].ToString());
                    if (tp == "2") db = db * Int32.Parse(dr0["KISZ_MENNY"].ToString());
                    req.req_param_add("felirtMennyiseg", db.ToString(), 1);

                    // An empty csomag defaults to the unit "db". Niche items always use
                    // "tabletta".
                    string csom = dr0["csomag"].ToString();
                    if (csom == "") csom = "db";
                    if (tp == "2") csom = "tabletta";
                    req.req_param_add("felirasMennyisegiEgysege", csom, 1);
                    req.req_param_add("termekLeiras", dr0["magiPlain"].ToString(), 1);
                    req.req_param_add("elkeszites", "", 1);

                    // An ellatva value of "0" is sent as empty.
                    string el = dr0["ellatva"].ToString();
                    if (el == "0") el = "";
                    req.node = "v1:businessMessageContent, v1:recept, v14:businessContent, v14:alkalmazasiJavaslat";
                    req.tag_prefix = "v1";
                    // adagolasTipusa text maps to "1", "2" or "3". Any other text, including
                    // empty, sends "0", and then both structured dosage nodes below are removed.
                    string atip = "0";
                    if (dr0["adagolasTipusa"].ToString() == "Napszak szerint") atip = "1";
                    if (dr0["adagolasTipusa"].ToString() == "Gyakoriság szerint") atip = "2";
                    if (dr0["adagolasTipusa"].ToString() == "Szöveges") atip = "3";
                    req.req_param_add("adagolasTipusa", atip, 1);
                    string adagolasSzovegesen = dr0["adag"].ToString();
                    // For magistral items with no dosage text, a pointer to the product
                    // description is sent in its place.
                    if (adagolasSzovegesen == "" && (tp == "4" || tp == "5")) //magisztrális
                        adagolasSzovegesen = "ld. termékleírásban";
                    req.req_param_add("adagolasSzovegesen", adagolasSzovegesen, 1);
                    req.req_param_add("orvosiUtasitas", dr0["utasitas"].ToString(), 1);
                    req.req_param_add("megjegyzes", dr0["megjegy"].ToString(), 1);
                    req.req_param_add("dozisTullepes", "", 1);
                    req.req_param_add("ellatva", el, 1);
                    req.req_param_add("felirtMennyisegIndoklasa", dr0["felirtMennyisegIndoklasa"].ToString(), 1);
                    req.req_param_add("nyilatkozatok", "", 1);
                    req.req_param_add("kozlemenyek", "", 1);

                    // Only the dosage node that matches atip is filled; the other one is deleted,
                    // so at most one structured dosage block stays in the request.
                    if (atip == "1") //napszak szerint
                    {
                        req.node = "v1:businessMessageContent, v1:recept, v14:businessContent, v14:adagolasNapszakSzerint";
                        req.tag_prefix = "v1";
                        req.req_param_add("adagolasiMennyisegR", dr0["R"].ToString(), 1);
                        req.req_param_add("adagolasiMennyisegD", dr0["D"].ToString(), 1);
                        req.req_param_add("adagolasiMennyisegE", dr0["E"].ToString(), 1);
                        req.req_param_add("adagolasiMennyisegLE", dr0["LE"].ToString(), 1);
                        req.req_param_add("adagolasiEgyseg", dr0["adagolasiEgyseg"].ToString(), 1);
                    }
                    else req.deleteNode("v1:businessMessageContent, v1:recept, v14:businessContent, v14:adagolasNapszakSzerint");

                    if (atip == "2") //gyakoriság szerint
                    {
                        req.node = "v1:businessMessageContent, v1:recept, v14:businessContent, v14:adagolasGyakorisagSzerint";
                        req.tag_prefix = "v1";
                        req.req_param_add("adagolasiMennyiseg", dr0["adagolasiMennyiseg"].ToString(), 1);
                        req.req_param_add("adagolasiEgyseg", dr0["adagolasiEgyseg"].ToString(), 1);
                        req.req_param_add("gyakorisag", dr0["gyakorisag"].ToString(), 1);
                        req.req_param_add("gyakorisagiEgyseg", dr0["gyakorisagiEgyseg"].ToString(), 1);
                        req.req_param_add("ismetlodes", dr0["ismetlodes"].ToString(), 1);
                    }
                    else req.deleteNode("v1:businessMessageContent, v1:recept, v14:businessContent, v14:adagolasGyakorisagSzerint");

                    //v14:gyseTermek
                    string st = "";
                    // For tp "7", raw XML is built with one WSGyseTermek element for each elozoTTT
                    // row linked to this elozo. Names and units pass through XMLHelper.esc. An
                    // empty OEP_KSZ becomes "db".
                    if (tp == "7")
                    {
                        getMyData q1 = new getMyData("SELECT * FROM elozoTTT WHERE kapcs=" + elozoaz, conn.mc);
                        foreach (DataRow dr in q1.dt.Rows)
                        {
                            st += "<v14:WSGyseTermek>" +
                                "<v1:termek>" +
                                  "<v15:termekTipus>6</v15:termekTipus>" +
                                  "<v15:termekNev>" + XMLHelper.esc(dr["OEP_NEV"].ToString()) + "</v15:termekNev>" +
                                  "<v15:termekId>" + dr["OEP_TTT"].ToString() + "</v15:termekId></v1:termek>" +
                              "<v1:mennyiseg>" + dr["MENNY"].ToString() + "</v1:mennyiseg>";
                            if (dr["OEP_KSZ"].ToString() == "") st += "<v1:mennyisegiEgyseg>db</v1:mennyisegiEgyseg>"; else st += "<v1:mennyisegiEgyseg>" + XMLHelper.esc(dr["OEP_KSZ"].ToString()) + "</v1:mennyisegiEgyseg>";
                            // Side is written only when at least one of bal or jobb is "True".
                            // When both are "False", no oldalisag element is added.
                            if (dr["bal"].ToString() == "True" && dr["jobb"].ToString() == "True") st += "<v1:oldalisag>mindkettő</v1:oldalisag>";
                            if (dr["bal"].ToString() == "True" && dr["jobb"].ToString() == "False") st += "<v1:oldalisag>bal</v1:oldalisag>";
                            if (dr["bal"].ToString() == "False" && dr["jobb"].ToString() == "True") st += "<v1:oldalisag>jobb</v1:oldalisag>";

                            st += "</v14:WSGyseTermek>";
                        }
                    }
                    // The built string, empty unless tp is "7", is handed to setInner for the
                    // gyseTermek node of recept x.
                    req.setInner(req.req, "v1:businessMessageContent, v1:recept, v14:businessContent, v14:gyseTermek", st, 1, "v1:recept", x);
                    // DOCUMENT FIELDS 
                    req.node = "v1:businessMessageContent, v1:recept, v14:businessContent";
                    req.tag_prefix = "v14";
                    req.req_param_add("dokumentum", "", 1);
                    req.req_param_add("alairas", "", 1);
                    req.req_param_add("dokumentumXMLVerzio", "", 1);
                }
                // válasz elemek definiálása
                req.node = "EESZTID"; req.tag_prefix = "";
                // The response fields are registered in a fixed order. That order gives the
                // res_param indexes used later: 0 is id, 1 is version, 2 is csoportId, 3 is
                // EESZTtransactionId and 4 is processedAt.
                req.res_param_add("id", 1, "");
                req.node = "EESZTID"; req.tag_prefix = "";
                req.res_param_add("version", 1, "");
                req.node = ""; req.tag_prefix = "";
                req.res_param_add("csoportId", 1, "");
                req.node = ""; req.tag_prefix = "";
                req.res_param_add("EESZTtransactionId", 1, "");
                req.node = ""; req.tag_prefix = "";
                req.res_param_add("processedAt", 1, "");

                // If the first send fails with a non-empty response, the error is logged and
                // thrown. If it fails with an empty response, the request is sent once more, and
                // only a second failure is logged and thrown.
                if (!req.request())
                {
                    if (req.resp.InnerText != "")
                    {
                        errorLog.writeError("REC_addPrescription", req.errorMessage);
                        throw new Exception(req.errorMessage);
                    }
                    else
                        if (!req.request())
                    {
                        errorLog.writeError("REC_addPrescription", req.errorMessage);
                        throw new Exception(req.errorMessage);
                    }
                }

                // ids has three slots, filled in row order from the multi-prescription response.
                // Only ids[1] and ids[2] are stored, as eeid2 and eeid3; the first id is stored
                // from res_param[0] as eeid. On the single path all three stay empty, so eeid2 and
                // eeid3 are written as "".
                string[] ids = { "", "", "" };
                string r = req.resp.OuterXml;
                if (hany > 1)
                {
                    DataTable dt;
                    try
                    {
                        // Any failure while turning the receptIds part of the response into a
                        // table is reported with a single fixed message.
                        dt = xmlToTable.ToTable(ref r, "receptIds", "s01:BusinessObjectIdentification", false);
                        Helper.addColumn(ref dt, "id");
                    }
                    catch (Exception) { throw new Exception("addPrescription request read error"); }
                    Int32 idIndex = 0;
                    foreach (DataRow dr in dt.Rows)
                    {
                        ids[idIndex] = dr["id"].ToString();
                        idIndex++;
                    }
                }
                // processedAt keeps its first 10 characters and the 8 characters starting at index
                // 11, joined with a space. The character at index 10 and anything after the
                // seconds are dropped. A value shorter than 19 characters makes Substring throw
                // into the outer catch.
                string feldatum = req.res_param[4].Value;
                feldatum = feldatum.Substring(0, 10) + " " + feldatum.Substring(11, 8);
                string warning = "";
                // A request flagged as a warning still succeeds, and its message is stored in
                // eeUpMessage. Otherwise an empty string is stored there, clearing any earlier
                // message.
                if (req.warning) warning = req.errorMessage;
                MySqlCommand cmd0 = new MySqlCommand();
                cmd0.Connection = conn.mc;

                // The success update sets eeup to 1 and writes every returned value through named
                // parameters, keyed by the same IND that was loaded at the start.
                cmd0.CommandText = "UPDATE elozo SET eeup=1, eeid=@eeid, eeCsoportId=@eeCsoportId, eetrid=@eetrid, eeversion =@eeversion, eeProcessed = @eeProcessed, eeUpMessage=@eeUpMessage, eeid2=@eeid2, eeid3=@eeid3, integrationId=@integrationId WHERE IND=@ind";
                cmd0.Parameters.AddWithValue("@eeid", req.res_param[0].Value);
                cmd0.Parameters.AddWithValue("@eeCsoportId", req.res_param[2].Value);
                cmd0.Parameters.AddWithValue("@eetrid", req.res_param[3].Value);
                cmd0.Parameters.AddWithValue("@eeversion", req.res_param[1].Value);
                cmd0.Parameters.AddWithValue("@eeProcessed", feldatum);
                cmd0.Parameters.AddWithValue("@eeUpMessage", warning);
                cmd0.Parameters.AddWithValue("@eeid2", ids[1]);
                cmd0.Parameters.AddWithValue("@eeid3", ids[2]);
                cmd0.Parameters.AddWithValue("@integrationId", integrId);
                cmd0.Parameters.AddWithValue("@ind", elozoaz);
                cmd0.ExecuteNonQuery();
                conn.Close();
                // Setting conn to null tells the catch block there is no connection left to close.
                conn = null;
            }
            catch (Exception e)
            {
                // The connection is reopened here because the failure may have happened before it
                // was usable or after it was closed; one still open is closed first.
                sendError(event_type, e.Message, org, org, pecset);
                // The error is reported externally with org passed in both organization positions,
                // then written to the local error log with the exception attached.
                errorLog.writeError(event_type, e.Message, e);
                // A connection is closed here only if one was created and still has an underlying
                // MySQL connection.
                if (conn != null && conn.mc != null) conn.Close();
                conn = new myConn("mc1");
                if (!conn.active)
                {
                    errorLog.writeError(event_type, conn.errorString);
                    // If the reopened connection is not active, the error message is only logged
                    // and elozo is left unchanged.
                    return;
                }
                MySqlCommand cmd0 = new MySqlCommand();
                cmd0.Connection = conn.mc;
                // At most 200 characters of the message are stored. A 250-character message keeps
                // its first 200, and a shorter one is stored whole.
                Int32 messageLength = e.Message.Length;
                if (e.Message.Length > 200) messageLength = 200;
                // The message is escaped with MySqlHelper.EscapeString because it is joined into
                // the SQL text, while the row key goes through the @ind parameter.
                cmd0.CommandText = "UPDATE elozo SET eeUpMessage='" + MySqlHelper.EscapeString(e.Message.Substring(0, messageLength)) + "' WHERE IND=@ind";
                cmd0.Parameters.AddWithValue("@ind", elozoaz);
                cmd0.ExecuteNonQuery();
                conn.Close();
                conn = null;
            }
        }
    }
}
