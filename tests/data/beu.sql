-- Referrals: a patient without any identifier (800), the practice's referral to upload (cytbeu 800,
-- eset 800), one already at EESZT to withdraw (801: id 2024000000104 in
-- stubs/services/data/beu.json) and one the service refuses (802: no integrationId, no id).
REPLACE INTO dpshared.karton (az, nev, TAJ, EU, AZ_TIP, `szül`, `Érv`) VALUES (800, 'Név Telen', '', '', 0, '1990-01-01', '2030-01-01');
REPLACE INTO dpshared.eset (az, kapcs, naplo, platancyto) VALUES (800, 1, 123, 0), (801, 1, 124, 1);
REPLACE INTO dpshared.cytbeu (az, kapcs_kart, esetkapcs, eeintegrationId, bno, diag, msg, datum, eeid, eeuploaded) VALUES
 (800, 1, 800, 'X123456_HIS_BEU_0000000000800', 'R0720', 'Mellkasi fájdalom', 'Kardiológiai vizsgálatot kérek.', '2025-02-03', NULL, 0),
 (801, 1, 801, 'X123456_HIS_BEU_0000000000104', 'J450', 'Allergiás asztma', 'Pulmonológia', '2024-07-15', '2024000000104', 1),
 (802, 1, 800, '', 'R0720', 'Mellkasi fájdalom', 'Kardiológia', '2025-02-03', '', 0);
