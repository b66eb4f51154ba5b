namespace eeszt.Properties {
    /// <summary>
    ///   Egy erősen típusos erőforrásosztály a lokalizált karakterláncok kereséséhez.
    /// </summary>
    // Ez az osztály automatikusan jött létre a StronglyTypedResourceBuilder
    // eszköz által a .ResX fájlból.
    // Ha az osztály módosítására van szükség, kérjük használja az .ResX fáljlt.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Visszaadja az osztály által használt ResourceManager példányt.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("eeszt.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Az aktuális szálhoz tartozó CurrentUICulture erőforrás-hozzáférés felülbírálása
        ///   minden erőforrás-arra.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_deleteeBeutalo) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_deleteeBeutalo {
            get {
                return ResourceManager.GetString("BEU_deleteeBeutalo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_deleteIdopont) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_deleteIdopont {
            get {
                return ResourceManager.GetString("BEU_deleteIdopont", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_deleteIdopontfoglalas) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_deleteIdopontfoglalas {
            get {
                return ResourceManager.GetString("BEU_deleteIdopontfoglalas", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_exportEroforrasRendelkezesreAllas) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_exportEroforrasRendelkezesreAllas {
            get {
                return ResourceManager.GetString("BEU_exportEroforrasRendelkezesreAllas", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_foglalasVeglegesites) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_foglalasVeglegesites {
            get {
                return ResourceManager.GetString("BEU_foglalasVeglegesites", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_getIdoosztasSablon) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_getIdoosztasSablon {
            get {
                return ResourceManager.GetString("BEU_getIdoosztasSablon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_getIdopontFoglalas) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_getIdopontFoglalas {
            get {
                return ResourceManager.GetString("BEU_getIdopontFoglalas", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_getRendeles) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_getRendeles {
            get {
                return ResourceManager.GetString("BEU_getRendeles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_getSzabadIdopont) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_getSzabadIdopont {
            get {
                return ResourceManager.GetString("BEU_getSzabadIdopont", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_idoszeletDuplikalas) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_idoszeletDuplikalas {
            get {
                return ResourceManager.GetString("BEU_idoszeletDuplikalas", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_idoszeletFoglalas) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_idoszeletFoglalas {
            get {
                return ResourceManager.GetString("BEU_idoszeletFoglalas", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_importEroforrasRendelkezesreAllas) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_importEroforrasRendelkezesreAllas {
            get {
                return ResourceManager.GetString("BEU_importEroforrasRendelkezesreAllas", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_postponeErvenyesitesiHatarido) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_postponeErvenyesitesiHatarido {
            get {
                return ResourceManager.GetString("BEU_postponeErvenyesitesiHatarido", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_publishRendelesIdoszelet) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_publishRendelesIdoszelet {
            get {
                return ResourceManager.GetString("BEU_publishRendelesIdoszelet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_reportIdopontFoglalasFelhasznalas) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_reportIdopontFoglalasFelhasznalas {
            get {
                return ResourceManager.GetString("BEU_reportIdopontFoglalasFelhasznalas", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_restorePublikalasiAllapot) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_restorePublikalasiAllapot {
            get {
                return ResourceManager.GetString("BEU_restorePublikalasiAllapot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_savePublikalasiAllapot) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_savePublikalasiAllapot {
            get {
                return ResourceManager.GetString("BEU_savePublikalasiAllapot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_searchAllapotTortenet) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_searchAllapotTortenet {
            get {
                return ResourceManager.GetString("BEU_searchAllapotTortenet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_searcheBeutalo) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_searcheBeutalo {
            get {
                return ResourceManager.GetString("BEU_searcheBeutalo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_searchIdoosztasSablon) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_searchIdoosztasSablon {
            get {
                return ResourceManager.GetString("BEU_searchIdoosztasSablon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_searchIdopontFoglalas) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_searchIdopontFoglalas {
            get {
                return ResourceManager.GetString("BEU_searchIdopontFoglalas", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_searchIdoszelet) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_searchIdoszelet {
            get {
                return ResourceManager.GetString("BEU_searchIdoszelet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_searchIdoszeletDatum) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_searchIdoszeletDatum {
            get {
                return ResourceManager.GetString("BEU_searchIdoszeletDatum", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_searchIdoszeletIntezmenySzolgaltatasTipus) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_searchIdoszeletIntezmenySzolgaltatasTipus {
            get {
                return ResourceManager.GetString("BEU_searchIdoszeletIntezmenySzolgaltatasTipus", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_searchRendeles) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_searchRendeles {
            get {
                return ResourceManager.GetString("BEU_searchRendeles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_setBeuAllapot) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_setBeuAllapot {
            get {
                return ResourceManager.GetString("BEU_setBeuAllapot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_updateeBeutalo) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_updateeBeutalo {
            get {
                return ResourceManager.GetString("BEU_updateeBeutalo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_updateIdoosztasSablo) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_updateIdoosztasSablo {
            get {
                return ResourceManager.GetString("BEU_updateIdoosztasSablo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_updateIdopontFoglalas) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_updateIdopontFoglalas {
            get {
                return ResourceManager.GetString("BEU_updateIdopontFoglalas", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_updateRendeles) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_updateRendeles {
            get {
                return ResourceManager.GetString("BEU_updateRendeles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (BEU_updateRendelesIdoszelet) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string BEU_updateRendelesIdoszelet {
            get {
                return ResourceManager.GetString("BEU_updateRendelesIdoszelet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (DOC_addDocument) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string DOC_addDocument {
            get {
                return ResourceManager.GetString("DOC_addDocument", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (DOC_getDocument) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string DOC_getDocument {
            get {
                return ResourceManager.GetString("DOC_getDocument", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (DOC_getDocumentList) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string DOC_getDocumentList {
            get {
                return ResourceManager.GetString("DOC_getDocumentList", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (DOC_revokeDocument) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string DOC_revokeDocument {
            get {
                return ResourceManager.GetString("DOC_revokeDocument", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (EHR_addArchiveDocumentV2) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string EHR_addArchiveDocumentV2 {
            get {
                return ResourceManager.GetString("EHR_addArchiveDocumentV2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (EHR_addOrUpdateDocument) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string EHR_addOrUpdateDocument {
            get {
                return ResourceManager.GetString("EHR_addOrUpdateDocument", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (EHR_addOrUpdateDocumentV2) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string EHR_addOrUpdateDocumentV2 {
            get {
                return ResourceManager.GetString("EHR_addOrUpdateDocumentV2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (EHR_deleteArchiveDocumentV2) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string EHR_deleteArchiveDocumentV2 {
            get {
                return ResourceManager.GetString("EHR_deleteArchiveDocumentV2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (EHR_deleteDocument) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string EHR_deleteDocument {
            get {
                return ResourceManager.GetString("EHR_deleteDocument", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (EHR_deleteDocumentV2) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string EHR_deleteDocumentV2 {
            get {
                return ResourceManager.GetString("EHR_deleteDocumentV2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (EHR_getDocument) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string EHR_getDocument {
            get {
                return ResourceManager.GetString("EHR_getDocument", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (EHR_getDocumentList) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string EHR_getDocumentList {
            get {
                return ResourceManager.GetString("EHR_getDocumentList", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (EHR_getDocumentListV2) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string EHR_getDocumentListV2 {
            get {
                return ResourceManager.GetString("EHR_getDocumentListV2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (EHR_getDocumentV2) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string EHR_getDocumentV2 {
            get {
                return ResourceManager.GetString("EHR_getDocumentV2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (getNAVToken) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string getNAVToken {
            get {
                return ResourceManager.GetString("getNAVToken", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (getPrescriptionDetailExtRev) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string getPrescriptionDetailExtRev {
            get {
                return ResourceManager.GetString("getPrescriptionDetailExtRev", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (getRidKeresHisVastagKliens) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string getRidKeresHisVastagKliens {
            get {
                return ResourceManager.GetString("getRidKeresHisVastagKliens", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (gyermekorvosiIgazolas) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string gyermekorvosiIgazolas {
            get {
                return ResourceManager.GetString("gyermekorvosiIgazolas", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (GYSE_prescriptionCreate) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string GYSE_prescriptionCreate {
            get {
                return ResourceManager.GetString("GYSE_prescriptionCreate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (GYSE_prescriptionDelete) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string GYSE_prescriptionDelete {
            get {
                return ResourceManager.GetString("GYSE_prescriptionDelete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (GYSE_prescriptionDeleteSP) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string GYSE_prescriptionDeleteSP {
            get {
                return ResourceManager.GetString("GYSE_prescriptionDeleteSP", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (GYSE_prescriptionSearchById) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string GYSE_prescriptionSearchById {
            get {
                return ResourceManager.GetString("GYSE_prescriptionSearchById", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (GYSE_prescriptionSearchByPatient) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string GYSE_prescriptionSearchByPatient {
            get {
                return ResourceManager.GetString("GYSE_prescriptionSearchByPatient", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (igazolasBoritek) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string igazolasBoritek {
            get {
                return ResourceManager.GetString("igazolasBoritek", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (InvoiceData) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string InvoiceData {
            get {
                return ResourceManager.GetString("InvoiceData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (invoiceLine) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string invoiceLine {
            get {
                return ResourceManager.GetString("invoiceLine", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (KAT_addEventEntry) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string KAT_addEventEntry {
            get {
                return ResourceManager.GetString("KAT_addEventEntry", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (KAT_addEventEntryV2) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string KAT_addEventEntryV2 {
            get {
                return ResourceManager.GetString("KAT_addEventEntryV2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (KAT_deleteEventEntry) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string KAT_deleteEventEntry {
            get {
                return ResourceManager.GetString("KAT_deleteEventEntry", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (KAT_getEventEntry) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string KAT_getEventEntry {
            get {
                return ResourceManager.GetString("KAT_getEventEntry", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (KAT_getEventEntryV2) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string KAT_getEventEntryV2 {
            get {
                return ResourceManager.GetString("KAT_getEventEntryV2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (KAT_getEventsByData) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string KAT_getEventsByData {
            get {
                return ResourceManager.GetString("KAT_getEventsByData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (KAT_getEventsByPatient) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string KAT_getEventsByPatient {
            get {
                return ResourceManager.GetString("KAT_getEventsByPatient", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (KAT_getEventsByPatientV2) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string KAT_getEventsByPatientV2 {
            get {
                return ResourceManager.GetString("KAT_getEventsByPatientV2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (KAT_updateEventEntry) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string KAT_updateEventEntry {
            get {
                return ResourceManager.GetString("KAT_updateEventEntry", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (KAT_updateEventEntryV2) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string KAT_updateEventEntryV2 {
            get {
                return ResourceManager.GetString("KAT_updateEventEntryV2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (ManageInvoiceRequest) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string ManageInvoiceRequest {
            get {
                return ResourceManager.GetString("ManageInvoiceRequest", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (nnkCovid19Vizsgalatkero) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string nnkCovid19Vizsgalatkero {
            get {
                return ResourceManager.GetString("nnkCovid19Vizsgalatkero", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (PRO_deleteAdat) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string PRO_deleteAdat {
            get {
                return ResourceManager.GetString("PRO_deleteAdat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (PRO_searchAdat) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string PRO_searchAdat {
            get {
                return ResourceManager.GetString("PRO_searchAdat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (PRO_updateAdat) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string PRO_updateAdat {
            get {
                return ResourceManager.GetString("PRO_updateAdat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (QueryInvoiceCheckRequest) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string QueryInvoiceCheckRequest {
            get {
                return ResourceManager.GetString("QueryInvoiceCheckRequest", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (queryTransactionStatus) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string queryTransactionStatus {
            get {
                return ResourceManager.GetString("queryTransactionStatus", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (REC_addPrescription) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string REC_addPrescription {
            get {
                return ResourceManager.GetString("REC_addPrescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (REC_deletePrescription) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string REC_deletePrescription {
            get {
                return ResourceManager.GetString("REC_deletePrescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (REC_deletePrescriptionSpBcp) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string REC_deletePrescriptionSpBcp {
            get {
                return ResourceManager.GetString("REC_deletePrescriptionSpBcp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (REC_getPrescriptionDetail) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string REC_getPrescriptionDetail {
            get {
                return ResourceManager.GetString("REC_getPrescriptionDetail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (REC_getPrescriptionDetailExt) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string REC_getPrescriptionDetailExt {
            get {
                return ResourceManager.GetString("REC_getPrescriptionDetailExt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (REC_getPrescriptionDetailExtRev) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string REC_getPrescriptionDetailExtRev {
            get {
                return ResourceManager.GetString("REC_getPrescriptionDetailExtRev", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (REC_lockPrescription) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string REC_lockPrescription {
            get {
                return ResourceManager.GetString("REC_lockPrescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (REC_multiAddPrescription) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string REC_multiAddPrescription {
            get {
                return ResourceManager.GetString("REC_multiAddPrescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (REC_searchPrescriptionByGroup) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string REC_searchPrescriptionByGroup {
            get {
                return ResourceManager.GetString("REC_searchPrescriptionByGroup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (REC_searchPrescriptionByPatient) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string REC_searchPrescriptionByPatient {
            get {
                return ResourceManager.GetString("REC_searchPrescriptionByPatient", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (REC_unlockPrescription) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string REC_unlockPrescription {
            get {
                return ResourceManager.GetString("REC_unlockPrescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (recept) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string recept {
            get {
                return ResourceManager.GetString("recept", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (samlMOTPXML) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string samlMOTPXML {
            get {
                return ResourceManager.GetString("samlMOTPXML", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (samlOTPXML) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string samlOTPXML {
            get {
                return ResourceManager.GetString("samlOTPXML", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (STS_ESZIG.IssueTokenV13) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string STS_ESZIG_IssueTokenV13 {
            get {
                return ResourceManager.GetString("STS_ESZIG.IssueTokenV13", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (summaryByVatRate) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string summaryByVatRate {
            get {
                return ResourceManager.GetString("summaryByVatRate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (SZR_dokumentumBekuldes) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string SZR_dokumentumBekuldes {
            get {
                return ResourceManager.GetString("SZR_dokumentumBekuldes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (TOR_getNyilvantartasv2) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string TOR_getNyilvantartasv2 {
            get {
                return ResourceManager.GetString("TOR_getNyilvantartasv2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (TOR_getTorzs) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string TOR_getTorzs {
            get {
                return ResourceManager.GetString("TOR_getTorzs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (TOR_getTorzsV2) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string TOR_getTorzsV2 {
            get {
                return ResourceManager.GetString("TOR_getTorzsV2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (TOR_getTorzsVerziok) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string TOR_getTorzsVerziok {
            get {
                return ResourceManager.GetString("TOR_getTorzsVerziok", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Keresi a(z) (wsse) hasonló lokalizált karakterláncot.
        /// </summary>
        internal static string wsse {
            get {
                return ResourceManager.GetString("wsse", resourceCulture);
            }
        }
    }
}
