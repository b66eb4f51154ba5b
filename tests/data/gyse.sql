-- Assistive-device prescription rows (ids 600-): a male patient with a case, a one-product
-- prescription (600), a three-product one (601), a several-product one without products (602)
-- and one whose id the service does not hold (603). The catalogue makes 601's first product custom-made;
-- 600 has a preliminary approval.
INSERT INTO dpconstdata.T_ORSZAG (ALPHA3, KOD, ALLAMPOLGARSAG, ORSZAG) SELECT 'HUN', 'HU', 'magyar', 'Magyarország'
FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM dpconstdata.T_ORSZAG WHERE ALPHA3 = 'HUN');
REPLACE INTO dpshared.karton (az, nev, TAJ, EU, AZ_TIP, irsz, hely, utca, hsz, `szül`, neme, allamp, country)
VALUES (600, 'Gyse Páciens', '600000008', '', 1, '1051', 'Budapest', 'Fő utca', '6.', '1955-04-03', 1, 'HUN', 'HUN');
REPLACE INTO dpshared.eset (az, kapcs, naplo) VALUES (600, 600, 600);
REPLACE INTO dpshared.elozo (IND, kapcs, nev, mire, mikor, orvos, BNO, diagnozisMegnevezese, TTT, productType, kiszer, menny,
  adagolasTipusa, adag, gyakorisag, adagolasiMennyiseg, ismetlodes, gyakorisagiEgyseg, lifespan, patientStatementAvailable, eeid)
VALUES (600, 600, 'Járókeret', 'ALT', '2026-03-02 10:00', '12345', 'M1710', 'Térdízületi kopás', 10046001, '6', 'db', 1,
  'Szöveges', 'Járáshoz', '', '', '', '', 60, 1, NULL),
  (601, 600, 'Sztómaellátás', 'ALT', '2026-03-02 10:00', '12345', 'K6380', 'Sztóma', 0, '7', 'gyse', 1,
  'Gyakoriság szerint', '', '2', '1', '1', 'nap', 0, 1, NULL),
  (602, 600, 'Sztómaellátás', 'ALT', '2026-03-02 10:00', '12345', 'K6380', 'Sztóma', 0, '7', 'gyse', 1, '', '', '', '', '', '', 0, 1, NULL),
  (603, 600, 'Járókeret', 'ALT', '2026-03-02 10:00', '12345', 'M1710', 'Térdízületi kopás', 10046001, '6', 'db', 1, '', '', '', '', '', '', 0, 1, '279999999999');
REPLACE INTO dpshared.elozoTTT (az, kapcs, OEP_NEV, OEP_TTT, OEP_KSZ, MENNY, lifespan, id, id_kategtam)
VALUES (600, 601, 'Sztómazsák', '11000001', 'db', 30, 0, 11000001, 1), (601, 601, 'Bőrvédő lap', '11000002', 'db', 10, 0, NULL, NULL),
  (602, 601, 'Sztómapaszta', '11000003', 'tubus', 2, 0, NULL, NULL);
DELETE FROM dpconstdata.puphax_termek WHERE ID_TERMEK = 11000001;
DELETE FROM dpconstdata.puphax_tamalap WHERE id_tamalap = 1;
DELETE FROM dpconstdata.puphax_kategtam WHERE ID_KATEGTAM = 1;
INSERT INTO dpconstdata.puphax_termek (ID_TERMEK, KISZNEV, egyedi) VALUES (11000001, 'Sztómazsák', 1);
INSERT INTO dpconstdata.puphax_tamalap (id_tamalap, termek_id) VALUES (1, 11000001);
INSERT INTO dpconstdata.puphax_kategtam (ID_KATEGTAM, tamalap_id) VALUES (1, 1);
UPDATE dpshared.elozo SET preliminaryApproval = 1, PreliminaryApprovalNeakApprovalNumber = 'NEAK-600',
  PreliminaryApprovalValidFrom = '2026-03-10', PreliminaryApprovalValidTo = '2026-06-10' WHERE IND = 600;
