/*
 * Builds a MySQL connection string from the "database" section of the ini file, with key names and
 * database chosen by the conn code, and opens the connection in the constructor. Success shows in
 * active. A failed open leaves a message in errorString and active false rather than throwing.
 * Close disposes mc and sets it to null, so an instance is not reopened afterwards.
 */
using System;
using MySql.Data.MySqlClient;


namespace eeszt
{
    /// <summary>
    /// Opens one of four MySQL databases whose host, port and login come from nordebex.ini under the
    /// local application data folder.
    /// </summary>
    public class myConn
    {

        /// <summary>
        /// This stays null when conn matches none of the four codes.
        /// </summary>
        public MySqlConnection mc;
        public Boolean active;
        public string errorString;
        /// <summary>
        /// Each instance appends its pooling setting once, in the constructor.
        /// </summary>
        public string optString = "CHARSET = utf8; convert zero datetime=True";
        public myConn(string conn, Boolean pool = true, string unused = "")
        {
            if (pool) 
                optString += "; Pooling=true";
            else
                optString += "; Pooling=False";

            string DPSettings = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string DPini = DPSettings + "\\Nordebex\\nordebex.ini";
            IniFile ini = new IniFile(DPini);
            active = false;
            try
            {
                string server, port, username, password;

                // mc1 to mc4 read the keys dpshared, dprend, dpconstdata and dptemp, each with
                // _port, _usr and _pw suffixes. mc4 also reads dptemp_schema for the database
                // name.
                switch (conn)
                {
                    case "mc1":
                        server = ini.Read("dpshared", "database", "localhost");
                        port = ini.Read("dpshared_port", "database", "5556");
                        username = ini.Read("dpshared_usr", "database", "root");
                        password = ini.Read("dpshared_pw", "database", "<db-password>");
                        mc = new MySqlConnection();
                        // With pool true, the string ends in "...PASSWORD=x;CHARSET = utf8;
                        // convert zero datetime=True; Pooling=true;Connect Timeout=10; Max Pool
                        // Size=10;Connection Lifetime = 0". The connect timeout is in seconds.
                        mc.ConnectionString = "SERVER=" + server + "; PORT=" + port + "; DATABASE=dpshared; UID=" + username + "; PASSWORD=" + password + ";" + this.optString + ";Connect Timeout=10; Max Pool Size=10;Connection Lifetime = 0";
                        active = this.openConnection(mc);
                        break;
                    case "mc2":
                        server = ini.Read("dprend", "database", "localhost");
                        port = ini.Read("dprend_port", "database", "5556");
                        username = ini.Read("dprend_usr", "database", "root");
                        password = ini.Read("dprend_pw", "database", "<db-password>");
                        mc = new MySqlConnection();
                        mc.ConnectionString = "SERVER=" + server + "; PORT=" + port + "; DATABASE=dprend; UID=" + username + "; PASSWORD=" + password + ";" + this.optString + ";Connect Timeout=10; Max Pool Size=10;Connection Lifetime = 0";
                        active = this.openConnection(mc);
                        break;
                    case "mc3":
                        server = ini.Read("dpconstdata", "database", "localhost");
                        port = ini.Read("dpconstdata_port", "database", "5556");
                        username = ini.Read("dpconstdata_usr", "database", "root");
                        password = ini.Read("dpconstdata_pw", "database", "<db-password>");
                        mc = new MySqlConnection();
                        mc.ConnectionString = "SERVER=" + server + "; PORT=" + port + "; DATABASE=dpconstdata; UID=" + username + "; PASSWORD=" + password + ";" + this.optString + ";Connect Timeout=10; Max Pool Size=10;Connection Lifetime = 0";
                        active = this.openConnection(mc);
                        break;
                    case "mc4":
                        server = ini.Read("dptemp", "database", "localhost");
                        port = ini.Read("dptemp_port", "database", "5556");
                        username = ini.Read("dptemp_usr", "database", "root");
                        password = ini.Read("dptemp_pw", "database", "<db-password>");
                        string dbschema = ini.Read("dptemp_schema", "database", "dptemp");
                        mc = new MySqlConnection();
                        int ConnectionTimeout = mc.ConnectionTimeout;
                        mc.ConnectionString = "SERVER=" + server + "; PORT=" + port + "; DATABASE=" + dbschema + "; UID=" + username + "; PASSWORD=" + password + ";" + this.optString + ";Connect Timeout=10; Max Pool Size=10;Connection Lifetime = 0";
                        active = this.openConnection(mc);
                        break;
                 }
            }
            catch (Exception ex)
            {
                // Failures from the ini reads or from building the string surface here; open
                // failures do not, because openConnection handles them.
                throw ex;
            }
            ini = null;
        }
        /// <summary>
        /// Returns true once the connection is open. A MySqlException returns false and sets
        /// errorString: number 0 means no server and 1045 a rejected login, while any other number
        /// gets a generic Hungarian message. Other exception types propagate.
        /// </summary>
        public Boolean openConnection(MySqlConnection c)
        {
            try
            {
                c.Open();
                return true;
            }
            catch (MySqlException ex)
            {
                errorString = "Ismeretlen hiba az adatbázishoz való csatlakozás során.";
                switch (ex.Number)
                {
                    case 0:
                        errorString = "Cannot connect to server.  Contact administrator";
                        break;

                    case 1045:
                        errorString = "Invalid username/password, please try again";
                        break;
                }
                return false;
            }
        }

        /// <summary>
        /// A second call, or a call when no case matched, throws a NullReferenceException, because
        /// only MySqlException is caught.
        /// </summary>
        public Boolean Close()
        {
            try
            {
                mc.Close();
                mc.Dispose();
                mc = null;
                return true;
            }
            catch (MySqlException ex)
            {
                errorString = ex.Message;
                return false;
            }
        }


    }
}
