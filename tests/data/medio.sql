-- MyMedio: the schedule of the doctor users az=1 (two one-offs, one in the last ISO week of 2026, a
-- weekly and an alternating-week slot)
-- and three queued bookings of that doctor; 1202 overlaps 1201, so MyMedio refuses it. No stored
-- news items of the stand-in's feed.
DELETE FROM dpshared.idopontok WHERE users_az = 1;
INSERT INTO dpshared.idopontok (users_az, tip, enabled_from, tol, ig, nap) VALUES
  (1, 1, '2026-03-04', '08:00:00', '12:00:00', 0), (1, 2, '2026-01-05', '13:00:00', '17:00:00', 1),
  (1, 3, '2026-03-05', '09:00:00', '11:00:00', 0), (1, 1, '2027-01-01', '08:00:00', '10:00:00', 0);
REPLACE INTO dpshared.elojegy (az, datum, tol, ig, user_az, mediobcpcommand) VALUES
  (1200, '2026-03-02', '09:00:00', '09:20:00', 1, 1), (1201, '2026-03-02', '10:00:00', '10:20:00', 1, 1),
  (1202, '2026-03-02', '10:10:00', '10:30:00', 1, 1);
DELETE FROM dpshared.eeszt_rss WHERE guid LIKE 'eeszt-hir-2026-%';
