-- NAV online invoice: the practice's NAV technical user (rendelo az=1, as registered in the NAV
-- stand-in's data/nav.json) and invoices 1000-1005; 1000 has two lines at two VAT rates, the gross
-- total of 1003 is not net + VAT (NAV rejects it), 1005 is never uploaded.
UPDATE dpshared.rendelo SET nav = '1', navUserName = 'tfxq7bwnkhdlzpe', navPassword = 'Teszt-Jelszo1',
  navSignKey = '5d-b7c1-4f2e9a0c3b8d4e6f7a1b2c3d4e5f', navExchangeKey = '4c5f9d2a8b1e7f30' WHERE az = 1;
DELETE FROM dpshared.invup WHERE kapcs BETWEEN 1000 AND 1099;
DELETE FROM dpshared.szamlatetel WHERE kapcs BETWEEN 1000 AND 1099;
DELETE FROM dpshared.szamla WHERE az BETWEEN 1000 AND 1099;
INSERT INTO dpshared.szamla (az, kiadta_az, szamlaszam, szamladatum, telj, hatido, penz, fizmod, sz_adosz, sz_vatCode,
  sz_countyCode, sz_nev, sz_countryCode, sz_irsz, sz_hely, sz_cim, sz_bsz, vevo_adoszam)
SELECT n, 1, CONCAT('NAV-', n, '/', YEAR(NOW())), CURDATE(), CURDATE(), CURDATE(), 'HUF', 'Készpénz', '12345678', '1', '42',
  'Teszt Rendelő Kft.', 'HU', '1051', 'Budapest', 'Fő utca 1.', '11111111-22222222', ''
FROM (SELECT 1000 n UNION SELECT 1001 UNION SELECT 1002 UNION SELECT 1003 UNION SELECT 1004 UNION SELECT 1005) x;
INSERT INTO dpshared.szamlatetel (az, kapcs, megnev, mee, me, netto, afa, afaKey, afaertek, ossznetto, osszbrutto,
  afaertek1, ossznetto1, osszbrutto1, VTSZ_SZJ, productCodeCategory)
SELECT az, az, 'Háziorvosi vizsgálat', 'db', 1, 10000, 27, '27%', 2700, 10000, IF(az = 1003, 12000, 12700),
  2700, 10000, IF(az = 1003, 12000, 12700), '8621', 'SZJ' FROM dpshared.szamla WHERE az BETWEEN 1000 AND 1005;
INSERT INTO dpshared.szamlatetel (az, kapcs, megnev, mee, me, netto, afa, afaKey, ossznetto, osszbrutto, ossznetto1, osszbrutto1)
VALUES (1050, 1000, 'Orvosi igazolás', 'alkalom', 1, 5000, 0, 'AAM', 5000, 5000, 5000, 5000);
