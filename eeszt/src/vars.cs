/*
 * Holds process-wide configuration and session state in static fields and fills most of them from
 * a local ini file. setvars must run first. It reads each setting, writes a default back when a
 * key is missing, chooses test or production endpoints from the NAVTeszt and NNKTeszt switches,
 * and creates the shared SAML holders and ticket list. findSaml and deleteSaml then search that
 * list by samlId, so calling them before setvars fails on the null list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MySql.Data.MySqlClient;

namespace eeszt
{
    public static class vars
    {
        public static string inifiledir;         // Helyi alkalmazásadatok mappája

        public static X509Certificate2 encCert;
        public static bool centralPrivateCert;
        public static X509Certificate2 privateCert;
        public static X509Certificate2 techuserCert;     // technikai felhaszanálónevek titkosítása
        public static AsymmetricAlgorithm SigningKey;
        public static samls s;                      // SAML token
        public static samls xs;
        public static List<samls> samlTickets;      // SAML tiketek

        public static string applicationId;
        public static string applicationName;

        public static int form2X;                 // form2  pozíció X koordinátája
        public static int form2Y;                 // form2  pozíció Y koordinátája
        public static bool form2Visible;          // form2 láthatósága

        public static bool techUser;              // techUser
        public static string environment;         // production || teszt ...


        // NORDEBEX DB VARS in MEMORY
        public static bool dbVarsCompleted;
        public static bool detailedLog;           // részletes naplózás
        public static int detailedLogDays;        // naplómegtartás napokban

        /// <summary>
        /// Kept as the raw ini text and not parsed here, so a non-numeric value only fails where it
        /// is converted.
        /// </summary>
        public static string threadNumber;        // timer hány szálban fusson
        /// <summary>
        /// The four pool-size settings stay strings exactly as read; setvars does not check that
        /// they are numbers.
        /// </summary>
        public static string dpsharedMaxPoolSize;
        public static string dpconstdataMaxPoolSize;
        public static string dprendMaxPoolSize;
        public static string dptempMaxPoolSize;

        public static bool disposeSaml;    //A Saml tiket objektum Dispose-olása (adatbázis kapcsolat lezárása).

        public static String outerPdfInitialisationPath;

        // ESEMÉNYSZÁLAK VÁLTOZŐI
        // KIMENŐ ESEMÉNYSZÁLAK KAPCSOLÓI
        public static bool NAVThreadOperator;

        // NAV változók
        public static bool NAVTeszt;

        /// <summary>
        /// The five NAV URLs are chosen once in setvars from NAVTeszt; changing NAVTeszt afterwards
        /// does not update them.
        /// </summary>
        public static string UrlTokenExchange;
        public static string UrlManageInvoice;
        public static string urlTransactionStatus;
        public static string urlInvoiceCheck;
        public static string urlQueryInvoiceDataRequest;

        // NNK változók
        public static bool NNKTeszt;
        /// <summary>
        /// Read from section NNK. Like NNKTeszt, it is written as false when missing and then
        /// parsed with bool.Parse.
        /// </summary>
        public static bool NNKUpload;
        /// <summary>
        /// This endpoint and oszirMikroEndpoint are assigned in setvars from the same NNKTeszt
        /// value.
        /// </summary>
        public static String NNKEndpoint;
        public static String oszirMikroEndpoint;

        /// <summary>
        /// Static initializers set these before any member of vars is used; setvars neither reads
        /// nor overrides them.
        /// </summary>
        public static String jogviszonyTAJV12Endpoint = "https://jogviszony.neak.gov.hu/ojote/jogviszonyV12";
        public static String tesztjogviszonyTAJV12Endpoint = "https://tesztjogviszony.neak.gov.hu/ojote/jogviszonyV12";

        public static String tesztjogviszonyTAJV12user = "TESZT";
        public static String tesztjogviszonyTAJV12password = "TEST_PASSWORD_PLACEHOLDER";
        public static String jogviszonyTAJV12softId = "SOFT_ID_PLACEHOLDER";
        public static String tesztjogviszonyTAJV12softId = "TEST_SOFT_ID_PLACEHOLDER";

        /// <summary>
        /// Only the exact text "true" for key teszt in section OJOTE turns this on; "True" or
        /// "TRUE" leave it false.
        /// </summary>
        public static bool tesztOJOTE;
        /// <summary>
        /// Set the same way from key uploader in section mymedio: only the exact lowercase "true"
        /// enables it.
        /// </summary>
        public static bool medioUploader;
        /// <summary>
        /// Loads every setting in a fixed order and must run once before the other members are
        /// used. Missing keys are written back with their defaults, so the ini file holds the full
        /// set of written keys after the first run. Values read through bool.Parse or int.Parse
        /// throw FormatException on malformed text, such as "yes" for a bool. That stops the method
        /// and leaves the later fields unset.
        /// </summary>
        public static void setvars()
        {
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            string productVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;

            
            applicationName = "NORDEBEX-EESZT-CONNECTOR";
            // Combines applicationName, a colon and the assembly's file version, so the id follows
            // the FileVersion of each build.
            applicationId = applicationName + ":" + fileVersion;


            inifiledir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The path is fixed under the local application data folder; only the ini file name
            // and its Nordebex subfolder decide which settings are read.
            string inifilepath = inifiledir + @"\Nordebex\nordebex.ini";

            IniFile iniFile = new IniFile(inifilepath);

            // These three keys are never written back here, unlike the settings below; a
            // non-numeric form2X or form2Y makes int.Parse throw.
            form2X = int.Parse(iniFile.Read("form2X", "eeszt", "300"));
            form2Y = int.Parse(iniFile.Read("form2Y", "eeszt", "10"));
            form2Visible = bool.Parse(iniFile.Read("form2Visible", "eeszt", "true"));

            // This is the pattern for most settings below: an empty read means the key is missing,
            // so the default is written to the file. The final value is then read back from the
            // file.
            if (iniFile.Read("techUser", "eeszt", "") == "")
            {
                iniFile.Write("techUser", "false", "eeszt");
                techUser = false;
            }
            techUser = bool.Parse(iniFile.Read("techUser", "eeszt", ""));


            if (iniFile.Read("detailedLog", "eeszt", "") == "")
            {
                iniFile.Write("detailedLog", "false", "eeszt");
                detailedLog = false;
            }
            // Unlike the bool.Parse reads, this comparison trims and lowercases, so " True "
            // counts as on and any other text counts as off instead of throwing.
            detailedLog = iniFile.Read("detailedLog", "eeszt", "").Trim().ToLower() == "true";   // részletes naplózás

            if (iniFile.Read("detailedLogDays", "eeszt", "") == "")
            {
                iniFile.Write("detailedLogDays", "10", "eeszt");
                detailedLogDays = 10;
            }
            // Retention in days: 10 is written when the key is missing, and non-numeric text makes
            // int.Parse throw.
            detailedLogDays = int.Parse(iniFile.Read("detailedLogDays", "eeszt", ""));   // naplómegtartás napokban



            if (iniFile.Read("threadNumber", "eeszt", "") == "")
            {
                iniFile.Write("threadNumber", "1", "eeszt");
            }
            threadNumber = iniFile.Read("threadNumber", "eeszt", "1");   // timer hány szálban fusson

            if (iniFile.Read("dpsharedMaxPoolSize", "eeszt", "") == "")
            {
                iniFile.Write("dpsharedMaxPoolSize", "100", "eeszt");
            }
            dpsharedMaxPoolSize = iniFile.Read("dpsharedMaxPoolSize", "eeszt", "100");
            if (iniFile.Read("dpconstdataMaxPoolSize", "eeszt", "") == "")
            {
                iniFile.Write("dpconstdataMaxPoolSize", "30", "eeszt");
            }
            dpconstdataMaxPoolSize = iniFile.Read("dpconstdataMaxPoolSize", "eeszt", "10");
            if (iniFile.Read("dprendMaxPoolSize", "eeszt", "") == "")
            {
                iniFile.Write("dprendMaxPoolSize", "10", "eeszt");
            }
            dprendMaxPoolSize = iniFile.Read("dprendMaxPoolSize", "eeszt", "10");
            if (iniFile.Read("dptempMaxPoolSize", "eeszt", "") == "")
            {
                iniFile.Write("dptempMaxPoolSize", "15", "eeszt");
            }
            dptempMaxPoolSize = iniFile.Read("dptempMaxPoolSize", "eeszt", "15");

            if (iniFile.Read("disposeSaml", "eeszt", "") == "")
            {
                iniFile.Write("disposeSaml", "true", "eeszt");
                disposeSaml = true;
            }
            // bool.Parse accepts true or false in any letter case with surrounding whitespace;
            // other text throws.
            disposeSaml = bool.Parse(iniFile.Read("disposeSaml", "eeszt", ""));

            // Read without writing a default back, so the value is whatever the file holds under
            // this key.
            outerPdfInitialisationPath = iniFile.Read("outerPdfInitialisationPath", "eeszt", "");


            // An empty value is replaced by "prod" both in memory and in the file. Any other text
            // is taken as it stands, with no check against a list of names.
            environment = iniFile.Read("environment", "eeszt", "");
            if (environment == "")
            {
                iniFile.Write("environment", "prod", "eeszt");
                environment = "prod";
            }

            // NAV változók
            if (iniFile.Read("NAVThreadOperator", "NAV", "") == "")
            {
                iniFile.Write("NAVThreadOperator", "false", "NAV");
                NAVThreadOperator = true;
            }
            NAVThreadOperator = bool.Parse(iniFile.Read("NAVThreadOperator", "NAV", ""));

            if (iniFile.Read("NAVTeszt", "NAV", "") == "")
            {
                iniFile.Write("NAVTeszt", "false", "NAV");
                NAVTeszt = false;
            }
            NAVTeszt = bool.Parse(iniFile.Read("NAVTeszt", "NAV", ""));


            // Jogviszony - OJOTE változók
            tesztOJOTE = false;
            // A missing key is first written as false; the exact "true" comparison below then
            // decides the value.
            if (iniFile.Read("teszt", "OJOTE", "") == "")
            {
                iniFile.Write("teszt", "false", "OJOTE");
                tesztOJOTE = false;
            }
            if (iniFile.Read("teszt", "OJOTE", "false") == "true") tesztOJOTE = true;
            else tesztOJOTE = false;

            // NEAK medio 
            medioUploader = false;
            if (iniFile.Read("uploader", "mymedio", "") == "")
            {
                iniFile.Write("uploader", "false", "mymedio");
                medioUploader = false;
            }
            if (iniFile.Read("uploader", "mymedio", "false") == "true") medioUploader = true;
            else medioUploader = false;


            // NAVTeszt moves all five URLs to the test host together. In both branches the two
            // query URLs use the v2 path while the other three use v3.
            if (NAVTeszt)
            {
                UrlTokenExchange = "https://api-test.onlineszamla.nav.gov.hu/invoiceService/v3/tokenExchange";
                UrlManageInvoice = "https://api-test.onlineszamla.nav.gov.hu/invoiceService/v3/manageInvoice";
                urlTransactionStatus = "https://api-test.onlineszamla.nav.gov.hu/invoiceService/v3/queryTransactionStatus";
                urlInvoiceCheck = "https://api-test.onlineszamla.nav.gov.hu/invoiceService/v2/queryInvoiceCheck";
                urlQueryInvoiceDataRequest = "https://api-test.onlineszamla.nav.gov.hu/invoiceService/v2/queryInvoiceData";
            }
            else
            {
                UrlTokenExchange = "https://api.onlineszamla.nav.gov.hu/invoiceService/v3/tokenExchange";
                UrlManageInvoice = "https://api.onlineszamla.nav.gov.hu/invoiceService/v3/manageInvoice";
                urlTransactionStatus = "https://api.onlineszamla.nav.gov.hu/invoiceService/v3/queryTransactionStatus";
                urlInvoiceCheck = "https://api.onlineszamla.nav.gov.hu/invoiceService/v2/queryInvoiceCheck";
                urlQueryInvoiceDataRequest = "https://api.onlineszamla.nav.gov.hu/invoiceService/v2/queryInvoiceData";
            }

            // NNK (ÁNTSZ) változók
            if (iniFile.Read("NNKUpload", "NNK", "") == "")
            {
                iniFile.Write("NNKUpload", "false", "NNK");
            }
            // NNKUpload and NNKTeszt follow the same write-default-then-parse pattern as the NAV
            // switches.
            NNKUpload = bool.Parse(iniFile.Read("NNKUpload", "NNK", ""));

            if (iniFile.Read("NNKTeszt", "NNK", "") == "")
            {
                iniFile.Write("NNKTeszt", "false", "NNK");
            }
            NNKTeszt = bool.Parse(iniFile.Read("NNKTeszt", "NNK", ""));

            // Both endpoints depend on the single NNKTeszt value, so test and production services
            // are never mixed between them.
            if (NNKTeszt) NNKEndpoint = @"https://testauth.antsz.hu:8443/AntszAuth/proxy?url=http://192.168.1.27:8086/oszir-jarvany/webservice/FertozoJelentesService";
            else NNKEndpoint = @"https://www.antsz.hu:8443/AntszAuth/proxy?url=http://192.168.1.17:8086/oszir-jarvany/webservice/FertozoJelentesService";

            if (NNKTeszt) oszirMikroEndpoint = @"https://testauth.antsz.hu:8443/AntszAuth/proxy?url=http://192.168.1.27:8086/oszir-jarvany/webservice/LeletService";
            else oszirMikroEndpoint = @"https://www.antsz.hu:8443/AntszAuth/proxy?url=http://192.168.1.17:8086/oszir-jarvany/webservice/LeletService";

            // Fresh objects replace any earlier ones, so calling setvars again discards every
            // ticket held in samlTickets.
            s = new samls();
            xs = new samls();
            samlTickets = new List<samls>();

            iniFile = null;

        }

        /// <summary>
        /// Scans samlTickets in order and returns the first ticket whose samlId equals az, or null
        /// when none matches.
        /// </summary>
        public static samls findSaml(int az)
        {
            for (int i = 0; i < samlTickets.Count; i++)
                if (az == samlTickets[i].samlId) return samlTickets[i];

            return null;
        }


        /// <summary>
        /// Removes the first ticket whose samlId matches az and returns true, or returns false when
        /// none matches; later tickets with the same id stay in the list.
        /// </summary>
        public static bool deleteSaml(int az)
        {
            for (int i = 0; i < samlTickets.Count; i++)
                if (az == samlTickets[i].samlId)
                {
                    samlTickets.Remove(samlTickets[i]);
                    return true;
                }
            return false;
        }



    }

}
