using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using eeszt;
using MySql.Data.MySqlClient;
using Xunit;

namespace Connector.Tests
{
    /// <summary>
    /// The tests' own settings folder (so the user's settings file is never touched), the shipped
    /// settings file copied into it, and a window registered with the user32 stand-in that
    /// collects the replies the handlers send.
    /// </summary>
    public static class TestEnv
    {
        public const string Window = "TESTHOST";
        public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "connector-tests-" + Environment.UserName);
        public static string IniPath { get { return Path.Combine(DataHome, "Nordebex", "nordebex.ini"); } }
        public static readonly List<KeyValuePair<long, string>> Replies = new List<KeyValuePair<long, string>>();
        /// <summary>The server connections that the last Run's command left open.</summary>
        public static long Leaked;

        delegate IntPtr WndProc(IntPtr hwnd, uint msg, UIntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr stubRegisterWindow(string title, WndProc proc);

        static readonly WndProc receive = Receive;
        static bool ready;

        static IntPtr Receive(IntPtr hwnd, uint msg, UIntPtr wParam, IntPtr lParam)
        {
            var cds = (lorrotro.cdHandler.COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(lorrotro.cdHandler.COPYDATASTRUCT));
            lock (Replies) Replies.Add(new KeyValuePair<long, string>(cds.dwData.ToInt64(), Marshal.PtrToStringUni(cds.lpData, cds.cbData / 2).TrimEnd('\0')));
            return (IntPtr)1;
        }

        public static void Init()
        {
            lock (Replies)
            {
                if (ready) return;
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
                Directory.CreateDirectory(Path.GetDirectoryName(IniPath));
                File.Copy(Path.Combine(RepoRoot, "lorrotro", "sql", "nordebex.ini"), IniPath, true);
                stubRegisterWindow(Window, receive);
                vars.setvars();
                Sql("base.sql");
                ready = true;
            }
        }

        /// <summary>
        /// Runs a file of tests/data through the program's own dpshared connection.
        /// </summary>
        public static void Sql(string file)
        {
            myConn mc = new myConn("mc1");
            Assert.True(mc.active, mc.errorString);
            new MySqlScript(mc.mc, File.ReadAllText(Path.Combine(RepoRoot, "tests", "data", file))).Execute();
            mc.Close();
        }

        /// <summary>
        /// The rows a query gives on the program's dpshared connection.
        /// </summary>
        public static DataRow[] Rows(string sql)
        {
            myConn mc = new myConn("mc1");
            DataRow[] rows = new getMyData(sql, mc.mc).dt.Select();
            mc.Close();
            return rows;
        }

        /// <summary>
        /// A service stand-in's store, as it wrote it to stubs/services/.store.
        /// </summary>
        public static string Store(string name)
        {
            return File.ReadAllText(Path.Combine(RepoRoot, "stubs", "services", ".store", name + ".json"));
        }

        public static string RepoRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "lorrotro"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        /// <summary>
        /// On a connection of its own (not pooled): with since -1 its server id, which is above the
        /// id of every connection opened before; else how many of the program user's connections
        /// opened after since are open besides it.
        /// </summary>
        static long ServerConnections(long since)
        {
            myConn mc = new myConn("mc1", false);
            MySqlCommand cmd = new MySqlCommand(since < 0 ? "SELECT CONNECTION_ID()" : "SELECT COUNT(*) FROM information_schema.PROCESSLIST "
                + "WHERE USER = SUBSTRING_INDEX(USER(), '@', 1) AND ID > @since AND ID <> CONNECTION_ID()", mc.mc);
            cmd.Parameters.AddWithValue("@since", since);
            long n = Convert.ToInt64(cmd.ExecuteScalar());
            mc.Close();
            return n;
        }

        /// <summary>
        /// Runs one command through the dispatcher, waits for its handler and returns the replies
        /// it sent; Leaked counts the connections it left open.
        /// </summary>
        public static List<KeyValuePair<long, string>> Run(string msg)
        {
            Init();
            lock (Replies) Replies.Clear();
            // A connection left open closes when the collector finalizes it; collecting first makes
            // that unlikely before it is counted, so it is counted once, at once.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            MySqlConnection.ClearAllPools();
            long since = ServerConnections(-1);
            Thread t = lorrotro.commandDispatcher.dispatch(msg + "wTitle=" + Window + ";");
            if (t != null) t.Join();
            // The connections the handler closed go with the pools; one it left open stays.
            MySqlConnection.ClearAllPools();
            Leaked = ServerConnections(since);
            lock (Replies) return new List<KeyValuePair<long, string>>(Replies);
        }
    }
}
