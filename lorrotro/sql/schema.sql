-- Database schema of the EESZT connector: the databases, tables and columns the
-- connector reads and writes (dpshared, dprend, dpconstdata, dptemp, dpnaplo).

SET NAMES utf8mb4;

-- ---------------------------------------------------------------------------
-- dpshared
-- ---------------------------------------------------------------------------
CREATE DATABASE IF NOT EXISTS dpshared DEFAULT CHARACTER SET utf8mb4;
USE dpshared;

CREATE TABLE IF NOT EXISTS users (
  az INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  eeUser VARCHAR(100),
  Orvos_neve VARCHAR(255),
  pecset VARCHAR(50)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS rendelo (
  az INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  euszolgaz VARCHAR(20),
  szolg_nev VARCHAR(255),
  R_azon VARCHAR(20),
  R_neve VARCHAR(255),
  subSystem VARCHAR(50),
  r_tel VARCHAR(50),
  R_irsz VARCHAR(10),
  R_varos VARCHAR(100),
  R_utca_hsz VARCHAR(255),
  useNNKCert TINYINT(1) NOT NULL DEFAULT 0,
  NNKCert BLOB,
  NNKCertPw VARCHAR(255),
  nav VARCHAR(50),
  navUserName VARCHAR(100),
  navPassword VARCHAR(255),
  navSignKey VARCHAR(255),
  navExchangeKey VARCHAR(255),
  kisadozo TINYINT(1) NOT NULL DEFAULT 0,
  sz_bottomtext TEXT,
  sz_kesedelmes TEXT,
  sz_megjegy TEXT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS intezet (
  Int_nev VARCHAR(255),
  techUser TINYINT(1) NOT NULL DEFAULT 0,
  techUserName VARCHAR(100),
  mymedioid VARCHAR(100),
  privateCert BLOB,
  privateCertPw VARCHAR(255)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS karton (
  az INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  nev VARCHAR(255),
  TAJ VARCHAR(20),
  EU VARCHAR(50),
  AZ_TIP INT,
  irsz VARCHAR(10),
  hely VARCHAR(100),
  utca VARCHAR(255),
  hsz VARCHAR(50),
  `szül` DATE NOT NULL,
  neme TINYINT(1) NOT NULL DEFAULT 0,
  anyja VARCHAR(255),
  Kgy VARCHAR(50),
  `Érv` DATE NOT NULL,
  allamp VARCHAR(3),
  country VARCHAR(100)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS eset (
  az INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  kapcs INT,
  naplo INT NOT NULL DEFAULT 0,
  kezd DATE,
  ido TIME,
  users_az INT,
  r_az INT,
  platancyto TINYINT NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS elozo (
  IND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  kapcs INT,
  nev VARCHAR(255),
  mire VARCHAR(3),
  mikor DATETIME NOT NULL,
  ervkezd DATE NOT NULL,
  ervveg DATE NOT NULL,
  multiPrescription INT NOT NULL DEFAULT 1,
  eroltetett TINYINT(1) NOT NULL DEFAULT 0,
  orvos VARCHAR(50),
  BNO VARCHAR(20),
  diagnozisMegnevezese VARCHAR(255),
  TTT INT NOT NULL DEFAULT 0,
  id INT,
  id_kategtam INT,
  isokod VARCHAR(50),
  productType VARCHAR(10),
  NICHE_ID INT NOT NULL DEFAULT 0,
  NICHE_LEIRAS VARCHAR(255),
  hatoanyag VARCHAR(255),
  magiszt INT NOT NULL DEFAULT 0,
  magiszt_text TEXT,
  magiPlain TEXT,
  kiszer VARCHAR(100),
  csomag VARCHAR(50),
  menny INT NOT NULL DEFAULT 0,
  KISZ_MENNY INT NOT NULL DEFAULT 0,
  cipo TINYINT(1) NOT NULL DEFAULT 0,
  NH TINYINT NOT NULL DEFAULT 0,
  NHOk VARCHAR(255),
  ellatva INT,
  adagolasTipusa VARCHAR(50),
  adag VARCHAR(255),
  R VARCHAR(20),
  D VARCHAR(20),
  E VARCHAR(20),
  LE VARCHAR(20),
  adagolasiEgyseg VARCHAR(50),
  adagolasiMennyiseg VARCHAR(50),
  gyakorisag VARCHAR(50),
  gyakorisagiEgyseg VARCHAR(50),
  ismetlodes VARCHAR(50),
  utasitas TEXT,
  megjegy TEXT,
  felirtMennyisegIndoklasa TEXT,
  justification VARCHAR(255),
  lifespan INT,
  side VARCHAR(50),
  bodyArea VARCHAR(255),
  doctorOrderDispenser VARCHAR(255),
  doctorOrderPatient VARCHAR(255),
  serialNumber VARCHAR(100),
  faultDescription VARCHAR(255),
  rentalDuration VARCHAR(50),
  javpecset VARCHAR(50),
  javdatum DATE NOT NULL,
  javNaplo VARCHAR(50),
  javNev VARCHAR(255),
  countersignMandatory TINYINT(1) NOT NULL DEFAULT 0,
  preliminaryCountersign TINYINT(1) NOT NULL DEFAULT 0,
  preliminaryCountersignNeakApprovalNumber VARCHAR(50),
  preliminaryCountersignValidFrom DATE NOT NULL,
  preliminaryCountersignValidTo DATE NOT NULL,
  preliminaryApproval TINYINT(1) NOT NULL DEFAULT 0,
  PreliminaryApprovalNeakApprovalNumber VARCHAR(50),
  PreliminaryApprovalValidFrom DATE NOT NULL,
  PreliminaryApprovalValidTo DATE NOT NULL,
  patientStatementAvailable TINYINT(1) NOT NULL DEFAULT 0,
  stateChangeDescription TEXT,
  sizeChangeDescription TEXT,
  eeCsoportId VARCHAR(100),
  eeid VARCHAR(100),
  eeid2 VARCHAR(100),
  eeid3 VARCHAR(100),
  eetrid VARCHAR(100),
  eeversion VARCHAR(20),
  integrationId VARCHAR(100),
  eeup TINYINT NOT NULL DEFAULT 0,
  eeProcessed DATETIME NULL,
  eeUpMessage TEXT,
  eedeletereason VARCHAR(255),
  eedeleted TINYINT NOT NULL DEFAULT 0,
  eedeleteDate DATETIME NULL,
  eedeleteMessage TEXT,
  deleteError TINYINT NOT NULL DEFAULT 0,
  deleteErrorMessage VARCHAR(200)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS elozoTTT (
  az INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  kapcs INT,
  id INT,
  id_kategtam INT,
  OEP_NEV VARCHAR(255),
  OEP_TTT VARCHAR(20),
  OEP_KSZ VARCHAR(50),
  MENNY INT,
  lstring VARCHAR(255),
  bal TINYINT(1) NOT NULL DEFAULT 0,
  jobb TINYINT(1) NOT NULL DEFAULT 0,
  lifespan INT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS eeEhr (
  users_az INT NULL,
  kapcs INT,
  id VARCHAR(100),
  version VARCHAR(20),
  documentId VARCHAR(100),
  documentType VARCHAR(100),
  firstName VARCHAR(100),
  lastName VARCHAR(100),
  stampNo VARCHAR(50),
  tS DATETIME NULL,
  EKATID VARCHAR(100),
  mimeType VARCHAR(100),
  caseType VARCHAR(100),
  hospitalCode VARCHAR(50),
  hospitalDescr VARCHAR(255),
  caseId VARCHAR(100),
  admTs DATETIME NULL,
  dischTs DATETIME NULL,
  deptCode VARCHAR(50),
  deptDescr VARCHAR(255),
  diagnose VARCHAR(255),
  WHO VARCHAR(255)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS eeGYSE (
  az INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  kapcs INT,
  users_az INT NULL,
  queried TINYINT NOT NULL DEFAULT 0,
  productName VARCHAR(255),
  ttt VARCHAR(50),
  iso VARCHAR(50),
  prescriptionId VARCHAR(100),
  status VARCHAR(50),
  validFrom DATETIME NULL,
  validTo DATETIME NULL,
  prescriptionTimestamp DATETIME NULL,
  userId VARCHAR(100),
  userName VARCHAR(255),
  organizationId VARCHAR(50),
  organizationName VARCHAR(255),
  organizationUnitId VARCHAR(50),
  organizationUnitName VARCHAR(255),
  prescriptionType VARCHAR(100),
  prescriptionTitle_name VARCHAR(255),
  countersignMandatory TINYINT(1) NOT NULL DEFAULT 0,
  preliminaryCountersign_neakApprovalNumber VARCHAR(50),
  preliminaryCountersign_validFrom DATE NULL,
  preliminaryCountersign_validTo DATE NULL,
  sizeChangeDescription TEXT,
  stateChangeDescription TEXT,
  submitter_id VARCHAR(50),
  submitter_name VARCHAR(255),
  bno_code VARCHAR(20),
  bno_name VARCHAR(255),
  productType_name VARCHAR(255),
  usageDescription TEXT,
  substitutable TINYINT(1) NOT NULL DEFAULT 0,
  reasonOfNonSubstitutability TEXT,
  side VARCHAR(50),
  bodyArea VARCHAR(255),
  doctororder_dispenser VARCHAR(255),
  doctororder_patient VARCHAR(255),
  custommade TINYINT(1) NOT NULL DEFAULT 0,
  serialNumber VARCHAR(100),
  faultDescription VARCHAR(255),
  rentalDuration VARCHAR(50),
  recommendationDate DATE NULL,
  logNumber VARCHAR(50),
  stamp VARCHAR(50),
  specialistName VARCHAR(255),
  kgyid VARCHAR(50),
  kgyvalid VARCHAR(50)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS eeGYSETTT (
  kapcs INT,
  productName VARCHAR(255),
  ttt VARCHAR(50),
  iso VARCHAR(50),
  amount VARCHAR(50),
  unit VARCHAR(50),
  justification VARCHAR(255),
  lifespan VARCHAR(50)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS cytbeu (
  az INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  kapcs_kart INT,
  esetkapcs INT,
  eeintegrationId VARCHAR(100),
  bno VARCHAR(20),
  diag TEXT,
  msg TEXT,
  datum DATE NOT NULL,
  eeid VARCHAR(100),
  eeuploaded TINYINT(1) NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS szreg (
  az INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  r_az INT,
  eeintegrationId VARCHAR(100),
  kulsoAzonosito VARCHAR(100),
  jelentesTipusAzon VARCHAR(100),
  betegTajAzon VARCHAR(20),
  betegTaj VARCHAR(20),
  betegNev VARCHAR(255),
  betegSzuletesiDatum DATE NOT NULL,
  betegNem VARCHAR(20),
  betegEmail VARCHAR(255),
  betegTelefonszam VARCHAR(50),
  megbetegedesHelyIrsz VARCHAR(10),
  megbetegedesHelyTelep VARCHAR(100),
  megbetegedesHelyUtcatol VARCHAR(255),
  betegsegBno VARCHAR(255),
  megbetegedesKezdete DATE NOT NULL,
  apolasHelye VARCHAR(255),
  megbetegedesKimenetele VARCHAR(255),
  megbetegedesKimenetelDatum DATE NOT NULL,
  bejelentoOrvosAzon VARCHAR(50),
  bejelentoKorhazAzon VARCHAR(50),
  antigenGyorsteszt VARCHAR(100),
  antigenGyorstesztEredmeny VARCHAR(100),
  antigenGyorstesztDatum DATE NOT NULL,
  oltottsag VARCHAR(100),
  oltoanyag VARCHAR(100),
  elsoOltasDatuma DATE NOT NULL,
  masodikOltas TINYINT(1) NOT NULL DEFAULT 0,
  masodikOltasDatuma DATE NOT NULL,
  egyebMegjegyzes TEXT,
  verzio INT,
  eeup INT,
  tranzakcioId VARCHAR(36),
  dokumentumId VARCHAR(100),
  NNKNotify TINYINT NOT NULL DEFAULT 0,
  resp LONGTEXT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS szamla (
  az INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  kiadta_az INT,
  storno INT NOT NULL DEFAULT -1,
  szamlaszam VARCHAR(50),
  pro_szamlaszam VARCHAR(50),
  szamladatum DATE NOT NULL,
  telj DATE NOT NULL,
  hatido DATE NOT NULL,
  penz VARCHAR(3),
  arfolyam DECIMAL(12,4) NOT NULL DEFAULT 1,
  fizmod VARCHAR(50),
  ossznetto DECIMAL(15,2) NOT NULL DEFAULT 0,
  afaertek DECIMAL(15,2) NOT NULL DEFAULT 0,
  osszbrutto DECIMAL(15,2) NOT NULL DEFAULT 0,
  kisadozo TINYINT(1) NOT NULL DEFAULT 0,
  afankivul TINYINT(1) NOT NULL DEFAULT 0,
  sz_adosz VARCHAR(20),
  sz_vatCode VARCHAR(1),
  sz_countyCode VARCHAR(2),
  sz_nev VARCHAR(255),
  sz_countryCode VARCHAR(10),
  sz_irsz VARCHAR(10),
  sz_hely VARCHAR(100),
  sz_cim VARCHAR(255),
  sz_bsz VARCHAR(50),
  sz_tel VARCHAR(50),
  sz_bank VARCHAR(100),
  sz_egyeb VARCHAR(255),
  sz_IBAN VARCHAR(50),
  sz_SWIFT VARCHAR(20),
  vevo_adoszam VARCHAR(20),
  vevo_vatCode VARCHAR(1),
  vevo_countyCode VARCHAR(2),
  vevo_nev VARCHAR(255),
  vevo_countryCode VARCHAR(10),
  vevo_irsz VARCHAR(10),
  vevo_hely VARCHAR(100),
  vevo_cim VARCHAR(255),
  vevo BLOB,
  uploading TINYINT NOT NULL DEFAULT 0,
  lets_up_to_nav TINYINT NOT NULL DEFAULT 0,
  upload_status INT NOT NULL DEFAULT 0,
  nav_ver INT NOT NULL DEFAULT 0,
  checking TINYINT NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS szamlatetel (
  az INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  kapcs INT,
  megnev VARCHAR(255),
  mee VARCHAR(50),
  me DECIMAL(15,3) NOT NULL DEFAULT 0,
  netto DECIMAL(15,2) NOT NULL DEFAULT 0,
  afa DECIMAL(5,2) NOT NULL DEFAULT 0,
  afaKey VARCHAR(10),
  afaertek DECIMAL(15,2) NOT NULL DEFAULT 0,
  brutto DECIMAL(15,2) NOT NULL DEFAULT 0,
  ossznetto DECIMAL(15,2) NOT NULL DEFAULT 0,
  osszbrutto DECIMAL(15,2) NOT NULL DEFAULT 0,
  afa1 DECIMAL(5,2) NOT NULL DEFAULT 0,
  arfolyam DECIMAL(12,4) NOT NULL DEFAULT 1,
  netto1 DECIMAL(15,2) NOT NULL DEFAULT 0,
  afaertek1 DECIMAL(15,2) NOT NULL DEFAULT 0,
  brutto1 DECIMAL(15,2) NOT NULL DEFAULT 0,
  ossznetto1 DECIMAL(15,2) NOT NULL DEFAULT 0,
  osszbrutto1 DECIMAL(15,2) NOT NULL DEFAULT 0,
  VTSZ_SZJ VARCHAR(50),
  productCodeCategory VARCHAR(50)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS invup (
  az INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  kapcs INT,
  ido DATETIME NULL,
  token VARCHAR(255),
  tokenFrom DATETIME NULL,
  tokenTo DATETIME NULL,
  tokenResponseText TEXT,
  szamlaXML LONGTEXT,
  transactionId VARCHAR(100),
  szamlaStatus VARCHAR(20),
  szamlaResponseText TEXT,
  ellenStatus VARCHAR(20),
  ellenStatusText TEXT,
  ellenResponseText TEXT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS oszir_mikro_lelet (
  az INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  r_az INT,
  NNKNotify TINYINT NOT NULL DEFAULT 0,
  status_resp LONGTEXT,
  vizsgalo_labor_azon_tipus VARCHAR(50),
  vizsgalo_labor_azon VARCHAR(50),
  vizsgalo_labor_nev VARCHAR(255),
  vizsgalat_azon VARCHAR(36),
  vizsgalat_kezdete DATE NOT NULL,
  vizsgalat_tipus_azon VARCHAR(50),
  teritesi_kateg_azon VARCHAR(50),
  bekuldo_azon_tipus VARCHAR(50),
  bekuldo_azon VARCHAR(50),
  bekuldo_nev VARCHAR(255),
  kuldo_labor_azon_tipus VARCHAR(50),
  kuldo_labor_azon VARCHAR(50),
  kuldo_labor_nev VARCHAR(255),
  kuldo_labor_minta_sorszam VARCHAR(50),
  kero_azon VARCHAR(50),
  kero_nev VARCHAR(255),
  validalo_azon VARCHAR(50),
  validalo_nev VARCHAR(255),
  validalas_datum DATE NOT NULL,
  szero_vizsg_keres_rnev VARCHAR(255),
  szero_vizsg_keres_hnev VARCHAR(255),
  szero_keres_kateg_azon VARCHAR(50),
  szero_keres_kateg_nev VARCHAR(255),
  szero_keres_modszer_azon VARCHAR(50),
  szero_keres_modszer_nev VARCHAR(255),
  beteg_nem_azon VARCHAR(20),
  beteg_nem_nev VARCHAR(50),
  taj_azon VARCHAR(20),
  beteg_taj VARCHAR(20),
  beteg_nev VARCHAR(255),
  beteg_szuldat DATE NOT NULL,
  beteg_anonim_azon VARCHAR(50),
  beteg_allampolg_azon VARCHAR(20),
  beteg_allampolg_nev VARCHAR(100),
  beteg_orszag_azon VARCHAR(20),
  beteg_orszag_nev VARCHAR(100),
  beteg_cim_irsz VARCHAR(10),
  beteg_cim_telepules VARCHAR(100),
  beteg_cim_utca_hsz VARCHAR(255),
  beteg_bno_azon VARCHAR(20),
  beteg_bno_nev VARCHAR(255),
  beteg_telefonszam VARCHAR(50),
  beteg_email VARCHAR(255),
  minta_sorszam VARCHAR(50),
  minta_vetel_idopont DATETIME NOT NULL,
  minta_tipus_kateg_azon VARCHAR(50),
  minta_tipus_kateg_nev VARCHAR(255),
  minta_nev VARCHAR(255),
  korokozo_azon VARCHAR(50),
  korokozo_nev VARCHAR(255),
  lelet_kiadas_idopont DATETIME NOT NULL,
  szero_eredmeny VARCHAR(255),
  minosites_azon VARCHAR(50),
  minosites_nev VARCHAR(255),
  szero_ertekeles VARCHAR(255),
  szero_ertekeles_jarvkod_azon VARCHAR(50),
  teny_mikroszkop_eredmeny TEXT,
  teny_szoveges_eredmeny TEXT,
  virusvarians_azon VARCHAR(50),
  virusvarians_nev VARCHAR(255)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS elojegy (
  az INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  datum DATE NOT NULL,
  tol TIME NOT NULL,
  ig TIME NOT NULL,
  user_az INT,
  mediobcpcommand INT NOT NULL DEFAULT 0,
  medioerror TEXT,
  medioerrorts DATETIME NULL,
  uploadedtomymedio TINYINT(1) NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS idopontok (
  users_az INT,
  tip INT,
  enabled_from DATE NOT NULL,
  tol TIME NOT NULL,
  ig TIME NOT NULL,
  nap INT NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS eeszt_rss (
  title VARCHAR(255),
  link VARCHAR(500),
  description TEXT,
  content_encoded LONGTEXT,
  pubDate DATETIME NULL,
  guid VARCHAR(500) NOT NULL,
  creator VARCHAR(255) NULL,
  dcDate DATETIME NULL,
  UNIQUE KEY guid (guid)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 ROW_FORMAT=DYNAMIC;

-- ---------------------------------------------------------------------------
-- dprend
-- ---------------------------------------------------------------------------
CREATE DATABASE IF NOT EXISTS dprend DEFAULT CHARACTER SET utf8mb4;

-- ---------------------------------------------------------------------------
-- dpconstdata
-- ---------------------------------------------------------------------------
CREATE DATABASE IF NOT EXISTS dpconstdata DEFAULT CHARACTER SET utf8mb4;
USE dpconstdata;

CREATE TABLE IF NOT EXISTS T_ORSZAG (
  ALPHA3 VARCHAR(3),
  KOD VARCHAR(10),
  ALLAMPOLGARSAG VARCHAR(100),
  ORSZAG VARCHAR(100)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS puphax_termek (
  ID_TERMEK INT,
  KISZNEV VARCHAR(255),
  egyedi TINYINT NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS puphax_tamalap (
  id_tamalap INT,
  termek_id INT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS puphax_kategtam (
  ID_KATEGTAM INT,
  tamalap_id INT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- ---------------------------------------------------------------------------
-- dptemp
-- ---------------------------------------------------------------------------
CREATE DATABASE IF NOT EXISTS dptemp DEFAULT CHARACTER SET utf8mb4;
USE dptemp;

CREATE TABLE IF NOT EXISTS eekat (
  az INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ellatasVege DATETIME NULL,
  beutaloOsztaly VARCHAR(255),
  beutaloOrvos VARCHAR(255),
  eBeutaloId VARCHAR(100),
  iranydiagnozis VARCHAR(255),
  paciensIranyitoszama VARCHAR(10),
  paciensEletkora VARCHAR(20),
  paciensTovabbiSorsa VARCHAR(255),
  mentesFelvetelHelye VARCHAR(255),
  torzsszam VARCHAR(50),
  apolastIndokloFodiagnozis VARCHAR(255),
  ambulansNaploszam VARCHAR(50),
  mimeType VARCHAR(100),
  data LONGTEXT,
  mlelet_minosites_azon VARCHAR(50),
  mlelet_minosites_nev VARCHAR(255)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS onvizsgalat (
  kapcs INT,
  altalanosAllapotValtozasaKod VARCHAR(50),
  altalanosAllapotValtozasaJelentes VARCHAR(255),
  altalanosAllapotKod VARCHAR(50),
  altalanosAllapotJelentes VARCHAR(255),
  legzesMegitelesKod VARCHAR(50),
  legzesMegitelesJelentes VARCHAR(255),
  kohogesKod VARCHAR(50),
  kohogesJelentes VARCHAR(255),
  torokfajasKod VARCHAR(50),
  torokfajasJelentes VARCHAR(255),
  izuletiFajdalomKod VARCHAR(50),
  izuletiFajdalomJelentes VARCHAR(255),
  fejfajasKod VARCHAR(50),
  fejfajasJelentes VARCHAR(255),
  hanyasKod VARCHAR(50),
  hanyasJelentes VARCHAR(255),
  hasmenesKod VARCHAR(50),
  hasmenesJelentes VARCHAR(255),
  vizeletMennyisegeKod VARCHAR(50),
  vizeletMennyisegeJelentes VARCHAR(255),
  kronikusAllapotKod VARCHAR(50),
  kronikusAllapotJelentes VARCHAR(255),
  idopontKodKod VARCHAR(50),
  idopontKodJelentes VARCHAR(255),
  idopont VARCHAR(50)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS eerec (
  az INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  kapcs INT,
  users_az INT,
  id VARCHAR(100),
  csoportId VARCHAR(100),
  receptId VARCHAR(100),
  ismetlodoVeny TINYINT NOT NULL DEFAULT 0,
  receptStatusz VARCHAR(50),
  venyirasiKategoria INT,
  szolgaltatoId VARCHAR(50),
  venykiallitasDatuma VARCHAR(30),
  ervenyessegKezdete VARCHAR(30),
  ervenyessegVege VARCHAR(30),
  felirasJogcime VARCHAR(50),
  termekTipus VARCHAR(50),
  termekNev VARCHAR(255),
  diagnozis VARCHAR(50),
  kiszereles VARCHAR(255),
  felirtMennyiseg VARCHAR(50),
  mennyisegiEgyseg VARCHAR(50),
  ellatva INT,
  venyTipusa VARCHAR(50),
  adagolasTipus INT,
  adagolasiMennyisegR VARCHAR(20),
  adagolasiMennyisegD VARCHAR(20),
  adagolasiMennyisegE VARCHAR(20),
  adagolasiMennyisegLE VARCHAR(20),
  adagolasiEgyseg VARCHAR(50),
  adagolasSzovegesen VARCHAR(255),
  utasitas TEXT,
  adagolasMennyisegGyakorisagSzerint VARCHAR(50),
  adagolasEgysegGyakorisagSzerint VARCHAR(50),
  adagolasGyakorisagiEgyseg VARCHAR(50),
  adagolasGyakorisag VARCHAR(50),
  adagolasIsmetlodese VARCHAR(50),
  feliroOrvos VARCHAR(255),
  stampNo VARCHAR(50),
  hatoanyagNev VARCHAR(255),
  kozgyogyIgazolvanySzama VARCHAR(50),
  kozgyogyIgazolvanyErvenyessege VARCHAR(30),
  szakorvosiJavaslatotKiallitoOrvosId VARCHAR(50),
  szakorvosiJavaslatKiallitasiDatuma VARCHAR(30),
  gyogyszerTermekLeiras TEXT,
  diagnozisMegnevezes VARCHAR(255)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS eeBeu (
  kapcs INT,
  id VARCHAR(100),
  integrationId VARCHAR(100),
  nem VARCHAR(10),
  firstName VARCHAR(100),
  lastName VARCHAR(100),
  TAJ VARCHAR(20),
  IDTipus VARCHAR(10),
  IDErtek VARCHAR(50),
  city VARCHAR(100),
  street VARCHAR(255),
  ZIP VARCHAR(10),
  `1_firstName` VARCHAR(100),
  `1_lastName` VARCHAR(100),
  szuletesiDatum DATE,
  betegErtesites TINYINT NOT NULL DEFAULT 0,
  `2_firstName` VARCHAR(100),
  `2_lastName` VARCHAR(100),
  stampNo VARCHAR(50),
  orvosErtesites TINYINT NOT NULL DEFAULT 0,
  beutaloOka VARCHAR(255),
  utazasiKoltsegTeritesTipus VARCHAR(50),
  beutaloNaploSorszam VARCHAR(50),
  korelozmeny VARCHAR(100),
  beutaloDiagnozis VARCHAR(20),
  beutaloDiagnozisLeiras TEXT,
  beutaloSzoveg TEXT,
  konziliumKerdes TEXT,
  teruletiEllatasiKotelezettsegFennal TINYINT NOT NULL DEFAULT 0,
  OENO VARCHAR(50),
  keresoKeptelensegMiattSoronKivul TINYINT NOT NULL DEFAULT 0,
  tappenzesNaploszam VARCHAR(50),
  utazasiUtalvanySzama VARCHAR(50),
  intezmenykod VARCHAR(20),
  intezmenyMegnevezes VARCHAR(255),
  szervezetiEgysegKod VARCHAR(20),
  szervezetiEgysegMegnevezes VARCHAR(255),
  finanszirozasiKod VARCHAR(20),
  `1_intezmenykod` VARCHAR(20),
  `1_intezmenyMegnevezes` VARCHAR(255),
  `1_szervezetiEgysegKod` VARCHAR(20),
  `1_szervezetiEgysegMegnevezes` VARCHAR(255),
  `1_finanszirozasiKod` VARCHAR(20),
  beutaloAzonosito VARCHAR(100),
  beutaloQR TEXT,
  beutaloTipus VARCHAR(50),
  beutaloIntezmenyTipus VARCHAR(50),
  kiallitasDatuma DATE,
  ervenyessegDatuma DATE,
  surgossegiBeutalo TINYINT NOT NULL DEFAULT 0,
  papirAlapu TINYINT NOT NULL DEFAULT 0,
  hibasPaciensAdatok TINYINT NOT NULL DEFAULT 0,
  rogzitesIdeje DATETIME,
  beutaloAllapot VARCHAR(50),
  utolsoAllapotValtozasIdeje DATETIME
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- ---------------------------------------------------------------------------
-- dpnaplo
-- ---------------------------------------------------------------------------
CREATE DATABASE IF NOT EXISTS dpnaplo DEFAULT CHARACTER SET utf8mb4;
USE dpnaplo;

CREATE TABLE IF NOT EXISTS commdebug (
  ts DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  kapcs VARCHAR(50),
  esetkapcs VARCHAR(50),
  tablename VARCHAR(50),
  tip INT NOT NULL DEFAULT 0,
  tipname VARCHAR(100),
  details LONGTEXT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
