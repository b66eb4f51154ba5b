/*
 * Tests the calendar upload, the background booking cycle and the RSS import into eeszt_rss.
 * Bookings starts the program's cycles only once per run, guarded by the static cycleStarted flag.
 * Around that first start it switches the uploader on in the ini file, then polls the elojegy rows
 * until none still has command 1. RssPass reaches the non-public static fetchAndStoreRss by
 * reflection and returns its boolean result. The other tests reload medio.sql themselves and read
 * the service side through TestEnv.Store.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using eeszt;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Connector.Tests
{
    public class MedioRssTests
    {
        /// <summary>
        /// Set after the first startup; later calls skip both startup and the ini rewrite because
        /// the cycles are already running.
        /// </summary>
        static bool cycleStarted;



        /// <summary>Queues the bookings, starts the program's cycles with [mymedio] uploader on (once)
        /// and waits until the MyMedio cycle has handled every queued booking.</summary>
        static DataRow[] Bookings()
        {
            TestEnv.Init();
            TestEnv.Sql("medio.sql");
            const string sql = "SELECT * FROM elojegy WHERE az BETWEEN 1200 AND 1202 ORDER BY az";
            // The settings stay until the bookings are handled: the cycle reads them when it connects.
            string saved = cycleStarted ? null : File.ReadAllText(TestEnv.IniPath);
            try
            {
                if (saved != null)
                {
                    new IniFile(TestEnv.IniPath).Write("uploader", "true", "mymedio");
                    lorrotro.Program.startup();
                    cycleStarted = true;
                }
                // Polls every 500 ms for at most 120 rounds, about a minute, while any of the
                // three bookings still has mediobcpcommand 1. On timeout the rows are returned in
                // whatever state they are in.
                for (int i = 0; i < 120 && TestEnv.Rows(sql).Any(r => r["mediobcpcommand"].ToString() == "1"); i++) Thread.Sleep(500);
            }
            finally
            {
                if (saved != null)
                {
                    // The ini text is written back and vars re-read even if startup throws, so
                    // later tests run with the normal settings.
                    File.WriteAllText(TestEnv.IniPath, saved);
                    vars.setvars();
                }
            }
            return TestEnv.Rows(sql);
        }

        static bool RssPass()
        {
            // Null target and arguments, because the method is static and takes no parameters.
            return (bool)typeof(lorrotro.rss).GetMethod("fetchAndStoreRss", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        [Fact]
        public void ScheduleIsClearedThenStoredAtMyMedio()
        {
            TestEnv.Init();
            TestEnv.Sql("medio.sql");
            // Uploaded twice, the calendar still holds the three slots once: the clearing entry went first.
            for (int i = 0; i < 2; i++)
                Assert.Equal("8002 DONE", string.Join("|", TestEnv.Run("func=medioUploadScedule;mymedioid=doc-1200;usersaz=1;").Select(r => r.Key + " " + r.Value)));
            // The stored calendar is keyed by the calendar id and the mymedioid passed in the
            // upload.
            var slots = JObject.Parse(TestEnv.Store("medio"))["calendars"]["intezet-cal-1/doc-1200"]["slots"]
                .Select(s => s["type"] + " " + s["year"] + " " + s["week"] + " " + s["day"] + " " + s["timeStart"] + "-" + s["timeEnd"]);
            // The entries with type 0 and 1 carry an empty year and week.
            Assert.Equal(new[] { "3 2026 10 2 08:00-12:00", "0   0 13:00-17:00", "1   3 09:00-11:00", "3 2026 53 4 08:00-10:00" }, slots);
        }

        [Fact]
        public void QueuedBookingIsUploadedAndMarked()
        {
            DataRow b = Bookings()[0];
            // Booking 1200 must be uploaded and have its command reset to 0.
            Assert.Equal("True 0", b["uploadedtomymedio"] + " " + b["mediobcpcommand"]);
            JObject medio = JObject.Parse(TestEnv.Store("medio"));
            JToken r = medio["reservations"]["intezet-cal-1"]["1200"];
            Assert.Equal("2026-03-02 09:00:00 2026-03-02 09:20:00 1", r["timeStart"] + " " + r["timeEnd"] + " " + r["userAz"]);
            Assert.True((int)medio["health"]["checks"] > 0);
        }

        [Fact]
        public void ABookingMyMedioRefusesKeepsTheReasonAndBacksOff()
        {
            DataRow b = Bookings()[2];
            // The refused booking keeps uploadedtomymedio false, its command becomes 20, and the
            // error text and its timestamp are stored.
            Assert.Equal("False 20", b["uploadedtomymedio"] + " " + b["mediobcpcommand"]);
            Assert.Equal("MyMedio: Az időpont már foglalt (1201)", b["medioerror"]);
            Assert.NotEqual(DBNull.Value, b["medioerrorts"]);
        }

        [Fact]
        public void FeedItemsLandInEesztRss()
        {
            TestEnv.Init();
            TestEnv.Sql("medio.sql");
            Assert.True(RssPass());
            DataRow r = Assert.Single(TestEnv.Rows("SELECT * FROM eeszt_rss WHERE guid='eeszt-hir-2026-0029'"));
            Assert.Equal("Új e-Recept felírási szabályok|EESZT Kommunikáció|2026-02-27 13:05|2026-02-27 13:05",
                string.Join("|", r["title"], r["creator"], ((DateTime)r["pubDate"]).ToString("yyyy-MM-dd HH:mm"), ((DateTime)r["dcDate"]).ToString("yyyy-MM-dd HH:mm")));
            Assert.Contains("<li>felírási indok</li>", r["content_encoded"].ToString());
        }

        [Fact]
        public void ASecondPassStoresNoItemTwice()
        {
            TestEnv.Init();
            // Two passes without loading medio.sql. The grouped count must give exactly one row
            // for each of the three guids.
            Assert.True(RssPass());
            Assert.True(RssPass());
            Assert.Equal(new[] { "1", "1", "1" }, TestEnv.Rows("SELECT COUNT(*) n FROM eeszt_rss WHERE guid LIKE 'eeszt-hir-2026-%' GROUP BY guid").Select(r => r["n"].ToString()));
        }
    }
}
