-- E-prescription rows (ids 500-): a patient with a case, a prescription with a specialist's
-- recommendation (500), a repeating one sent as three (501), and a row of the temp list (eerec).
REPLACE INTO dpshared.karton (az, nev, TAJ, EU, AZ_TIP, irsz, hely, utca, hsz, `szül`, neme, Kgy, `Érv`, allamp)
VALUES (500, 'Recept Páciens', '500500505', '', 1, '1051', 'Budapest', 'Fő utca', '5.', '1960-02-03', 0, 'K500500', '2027-12-31', 'HUN');
REPLACE INTO dpshared.eset (az, kapcs, naplo, kezd) VALUES (500, 500, 1234, '2026-03-02');
REPLACE INTO dpshared.elozo (IND, kapcs, nev, mire, mikor, ervkezd, ervveg, multiPrescription, BNO, diagnozisMegnevezese,
  TTT, hatoanyag, kiszer, csomag, menny, adagolasTipusa, R, D, E, LE, adagolasiEgyseg, utasitas, javpecset, javdatum, eedeletereason)
VALUES (500, 500, 'Metformin 500 mg', '001', '2026-03-02 10:00', '2026-03-02', '2026-05-31', 1, 'E1190', 'Cukorbetegség',
  211234567, 'metformin', '60x', 'doboz', 2, 'Napszak szerint', '1', '0', '1', '0', 'tabletta', 'Étkezés után', '54321', '2026-02-20', 'Téves felírás'),
  (501, 500, 'Enalapril 10 mg', 'ALT', '2026-03-02 10:00', '2026-03-02', '2026-05-31', 3, 'I10H0', 'Magas vérnyomás',
  212345678, 'enalapril', '30x', 'doboz', 1, 'Szöveges', '', '', '', '', '', '', '', '2026-03-02', '');
REPLACE INTO dptemp.eerec (az, kapcs, id) VALUES (500, 500, '');
