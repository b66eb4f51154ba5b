-- Care events and documents: eekat rows to fill, a patient with documents (700, TAJ 222222220 in
-- stubs/services/data/ehr.json), one without (701) who still has a stale list row, and one (702)
-- with a stale row whose document has no admission date.
REPLACE INTO dptemp.eekat (az, beutaloOsztaly) VALUES (700, NULL), (701, NULL), (702, 'régi'), (703, NULL);
DELETE FROM dptemp.onvizsgalat WHERE kapcs BETWEEN 700 AND 799;
REPLACE INTO dpshared.karton (az, nev, TAJ, AZ_TIP) VALUES (700, 'Minta Márta', '222222220', 1), (701, 'Minta Pál', '111111110', 1),
  (702, 'Minta Ede', '333333330', 1);
DELETE FROM dpshared.eeEhr WHERE kapcs BETWEEN 700 AND 799;
INSERT INTO dpshared.eeEhr (users_az, kapcs, id) VALUES (1, 701, 'EHR-regi'), (1, 702, 'EHR-regi');
