-- NNK tests: practice 900 reports through EESZT SZR (useNNKCert 0, no certificate), practice 1 straight
-- to NNK; 902's disease has no name after its code.
-- szreg 903 lacks the reporting doctor (NNK refuses it); oszir_mikro_lelet 912 and 913 are queued
-- for the NNK cycle (NNKNotify 4), 913 without its pathogen (NNK refuses it). 911 names its sending laboratory.
REPLACE INTO dpshared.rendelo (az, useNNKCert, NNKCert, NNKCertPw) VALUES (900, 0, NULL, NULL);
REPLACE INTO dpshared.szreg (az, r_az, eeintegrationId, kulsoAzonosito, jelentesTipusAzon, betegTaj, betegNev, betegSzuletesiDatum,
  betegsegBno, megbetegedesKezdete, apolasHelye, megbetegedesKimenetelDatum, bejelentoOrvosAzon, antigenGyorstesztDatum,
  elsoOltasDatuma, masodikOltasDatuma, verzio) VALUES
(901, 1, 'SZ901', 'K901', '1', '123456788', 'Minta Páciens', '1970-05-06', 'A0800:Rotavírus', '2024-03-01', '1:Otthon', '2024-03-01', '12345', '2024-03-01', '2024-03-01', '2024-03-01', 1),
(902, 900, 'SZ902', 'K902', '1', '123456788', 'Minta Páciens', '1970-05-06', 'B0190', '2024-03-01', '1:Otthon', '2024-03-01', '12345', '2024-03-01', '2024-03-01', '2024-03-01', 1),
(903, 1, 'SZ903', 'K903', '1', '123456788', 'Minta Páciens', '1970-05-06', 'A0800:Rotavírus', '2024-03-01', '1:Otthon', '2024-03-01', NULL, '2024-03-01', '2024-03-01', '2024-03-01', 1);
REPLACE INTO dpshared.oszir_mikro_lelet (az, r_az, NNKNotify, vizsgalo_labor_azon, minta_sorszam, korokozo_azon, beteg_taj, beteg_nev,
  vizsgalat_kezdete, validalas_datum, beteg_szuldat, minta_vetel_idopont, lelet_kiadas_idopont) VALUES
(911, 1, 0, 'L01', 'M911', 'SARS2', '123456788', 'Minta Páciens', '2024-03-01', '2024-03-02', '1970-05-06', '2024-03-01 08:00', '2024-03-02 10:00'),
(912, 1, 4, 'L01', 'M912', 'SARS2', '123456788', 'Minta Páciens', '2024-03-01', '2024-03-02', '1970-05-06', '2024-03-01 08:00', '2024-03-02 10:00'),
(913, 1, 4, 'L01', 'M913', NULL, '123456788', 'Minta Páciens', '2024-03-01', '2024-03-02', '1970-05-06', '2024-03-01 08:00', '2024-03-02 10:00'),
(914, 1, 0, 'L01', 'M914', 'SARS2', '123456788', 'Minta Páciens', '2024-03-01', '2024-03-02', '1970-05-06', '2024-03-01 08:00', '2024-03-02 10:00'),
(915, 1, 0, 'L01', 'M915', 'SARS2', '123456788', 'Minta Páciens', '2024-03-01', '2024-03-02', '1970-05-06', '2024-03-01 08:00', '2024-03-02 10:00');
UPDATE dpshared.oszir_mikro_lelet SET beteg_nev = 'Tóth-D''Arcy Anna', kuldo_labor_azon_tipus = '1', kuldo_labor_azon = 'L02',
  kuldo_labor_nev = 'Küldő Labor', kuldo_labor_minta_sorszam = 'KM911' WHERE az = 911;
