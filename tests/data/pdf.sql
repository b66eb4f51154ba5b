-- Invoice PDF and prescription certificate PDF: an invoice with three lines at two VAT rates, its
-- storno invoice, and a prescription group of two items (a drug and an assistive device).
REPLACE INTO dpshared.rendelo (az, szolg_nev, sz_bottomtext, sz_kesedelmes, sz_megjegy)
VALUES (1100, 'Számlázó rendelő', 'Köszönjük, hogy minket választott.', 'Késedelmes fizetés esetén késedelmi kamatot számítunk fel.', 'A számla összegét készpénzben kiegyenlítették.');
DELETE FROM dpshared.szamlatetel WHERE kapcs IN (1100, 1101);
REPLACE INTO dpshared.szamla (az, kiadta_az, storno, szamlaszam, pro_szamlaszam, szamladatum, telj, hatido, penz, fizmod,
  ossznetto, afaertek, osszbrutto, sz_adosz, sz_vatCode, sz_countyCode, sz_nev, sz_irsz, sz_hely, sz_cim, sz_bsz, sz_tel, sz_bank, vevo)
VALUES (1100, 1100, -1, 'NB-2025/1100', '', '2025-03-10', '2025-03-10', '2025-03-18', 'HUF', 'Átutalás', 21000, 5010, 26010,
  '12345678', '2', '41', 'Példa Egészségügyi Kft.', '1051', 'Budapest', 'Fő utca 1.', '11111111-22222222', '+36 1 123 4567', 'Teszt Bank',
  '{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Arial;}}\\f0 Vev\\u337?i Kereskedelmi Bt.\\par 6720 Szeged, K\\''e1r\\''e1sz utca 5.\\par}'),
  (1101, 1100, 1100, 'NB-2025/1101', '', '2025-03-12', '2025-03-12', '2025-03-12', 'HUF', 'Készpénz', -21000, -5010, -26010,
  '12345678', '2', '41', 'Példa Egészségügyi Kft.', '1051', 'Budapest', 'Fő utca 1.', '', '', '', '{\\rtf1\\ansi Storno Vev\\u337? Bt.\\par}');
INSERT INTO dpshared.szamlatetel (az, kapcs, megnev, VTSZ_SZJ, me, mee, netto, afa, afaKey, afaertek, ossznetto, osszbrutto) VALUES
  (1100, 1100, 'Háziorvosi vizsgálat', '86.21.10', 1, 'alkalom', 10000, 27, '27%', 2700, 10000, 12700),
  (1101, 1100, 'Laborvizsgálat', '86.90.17', 2, 'db', 4000, 27, '27%', 2160, 8000, 10160),
  (1102, 1100, 'Egészségügyi kézikönyv', '49.01', 1, 'db', 3000, 5, '5%', 150, 3000, 3150);
INSERT INTO dpshared.szamlatetel (az, kapcs, megnev, VTSZ_SZJ, me, mee, netto, afa, afaKey, afaertek, ossznetto, osszbrutto)
  SELECT az + 3, 1101, megnev, VTSZ_SZJ, -me, mee, netto, afa, afaKey, -afaertek, -ossznetto, -osszbrutto FROM dpshared.szamlatetel WHERE kapcs = 1100;

REPLACE INTO dpshared.karton (az, nev, TAJ, EU, AZ_TIP, irsz, hely, utca, hsz, `szül`, neme, anyja, Kgy, `Érv`)
VALUES (1100, 'Teszt Éva', '111111110', '', 1, '7621', 'Pécs', 'Király utca', '10.', '1980-02-03', 0, 'Minta Mária', 'KGY-1100', '2030-01-01');
REPLACE INTO dpshared.eset (az, kapcs, naplo, kezd, users_az, r_az) VALUES (1100, 1100, 1100, '2025-03-10', 1, 1);
REPLACE INTO dpshared.elozo (IND, kapcs, nev, mire, kiszer, csomag, menny, adag, BNO, NH, mikor, ervkezd, ervveg, javdatum,
  preliminaryCountersignValidFrom, preliminaryCountersignValidTo, eeCsoportId, eeid) VALUES
  (1100, 1100, 'Algopyrin 500 mg', '001', 'tabletta', '20', 2, 'naponta 2x1', 'R5100', 1, '2025-03-10', '2025-03-10', '2025-06-08', '2025-03-10', '2025-03-10', '2025-03-10', 'RCS1100', 'REC1100A'),
  (1101, 1100, 'Vérnyomásmérő', '001', 'gyse', '1', 1, 'reggel és este', 'I1000', 0, '2025-03-10', '2025-03-10', '2025-06-08', '2025-03-10', '2025-03-10', '2025-03-10', 'RCS1100', 'REC1101B');
REPLACE INTO dpshared.elozoTTT (az, kapcs, OEP_NEV, MENNY) VALUES (1100, 1101, 'Felkaros vérnyomásmérő', 1);
